/*
 * Decides whether UI text is localized, based on the current UI culture's two-letter language, and
 * maps message codes to translated strings from a fixed table. DetectLanguage can fix the decision
 * once and ResetLanguage clears it; while it is cleared, CanLocalize recomputes it on every call.
 * Translate returns the fallback whenever localization is off or the code has no entry, and
 * TranslateCode also leaves text without Cyrillic characters unchanged.
 */
#nullable disable annotations

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Strings;

namespace Licensing;

internal static class Localizer
{
    private const string CodePrefix = "code:";

    /// <summary>
    /// 0 means not yet detected, 1 means the UI language is the base language and nothing is
    /// translated, and 2 means translate. It is read and written through Volatile, so a value set
    /// on one thread is seen on others.
    /// </summary>
    private static int languageMode;

    private const string ClockSkewMessage = "The computer clock shows the wrong time — check the date and time or connect to the internet, then start the product again.";

    private const string NoAccessMessage = "You do not have access to this product. Request an assignment through the User Panel.";

    private const string LicenseNotFoundMessage = "License not found. Activate the product in the User Panel.";

    private const string LicenseExpiredMessage = "The license has expired — renew it or ask the account owner.";

    internal static void DetectLanguage()
    {
        Volatile.Write(ref languageMode, IsBaseLanguage(CultureInfo.CurrentUICulture) ? 1 : 2);
    }

    internal static void ResetLanguage()
    {
        Volatile.Write(ref languageMode, 0);
    }

    [SpecialName]
    internal static bool CanLocalize()
    {
        // Mode 0 falls back to checking the culture on each call, so changes to the UI culture
        // take effect until DetectLanguage fixes the mode.
        return Volatile.Read(in languageMode) switch
        {
            1 => false,
            2 => true,
            _ => !IsBaseLanguage(CultureInfo.CurrentUICulture),
        };
    }

    private static bool IsBaseLanguage(CultureInfo culture)
    {
        // Compares only the culture's two-letter ISO code, case-insensitively with ordinal rules,
        // so regional variants of one language match alike.
        return string.Equals(culture.TwoLetterISOLanguageName, StringCache.GetString371(), StringComparison.OrdinalIgnoreCase);
    }

    internal static string Translate(string code, string fallback)
    {
        // Keys match by ordinal, case-sensitive comparison; an unknown code gives the same result
        // as disabled localization, the fallback unchanged.
        if (!CanLocalize() || !translations.TryGetValue(code, out var translated))
        {
            return fallback;
        }

        return translated;
    }

    internal static string TranslateFormat(string code, string fallback, params object[] args)
    {
        // Arguments are formatted with the invariant culture, and whichever template is chosen,
        // translated or fallback, needs placeholders matching args, or string.Format throws a
        // FormatException.
        return string.Format(CultureInfo.InvariantCulture, Translate(code, fallback), args);
    }

    /// <summary>
    /// Example with localization on: text without Cyrillic, such as an English message, is returned
    /// as it is. Cyrillic or empty text is replaced by the entry stored under the cached prefix
    /// plus the upper-cased code, and kept when the code is empty or has no entry.
    /// </summary>
    internal static string TranslateCode(string code, string text)
    {
        if (!CanLocalize())
        {
            return text;
        }

        if (!string.IsNullOrEmpty(text) && !ContainsCyrillic(text))
        {
            return text;
        }

        // Upper-casing the code is needed because the table compares keys ordinally and
        // case-sensitively.
        if (!string.IsNullOrEmpty(code) && translations.TryGetValue(StringCache.GetString372() + code.ToUpperInvariant(), out var translated))
        {
            return translated;
        }

        return text;
    }

    internal static bool ContainsCyrillic(string text)
    {
        string value = text;
        for (int index = 0; index < value.Length; index++)
        {
            char current = value[index];
            // Scans one character at a time through the Cyrillic block, U+0400 to U+04FF, and
            // stops at the first match; an empty string gives false.
            if ((current >= '\u0400' && current <= '\u04ff') || current == 'ё' || current == 'Ё')
            {
                return true;
            }
        }

        return false;
    }

    [SpecialName]
    internal static IReadOnlyDictionary<string, string> GetTranslations()
    {
        return translations;
    }

    /// <summary>
    /// Built once when the class is first used. Several codes share one translated text, and
    /// because entries are set through the indexer, a repeated key would silently keep its later
    /// value instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> translations = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [StringCache.GetString373()] = StringCache.GetString374(),
        [StringCache.df()] = StringCache.dG(),
        [StringCache.dg()] = StringCache.dH(),
        [StringCache.dh()] = StringCache.dI(),
        [StringCache.di()] = StringCache.dJ(),
        [StringCache.dj()] = StringCache.dK(),
        [StringCache.dk()] = StringCache.dL(),
        [StringCache.dl()] = StringCache.dM(),
        [StringCache.dm()] = StringCache.dN(),
        [StringCache.GetString117()] = StringCache.dn(),
        [StringCache.GetString124()] = StringCache.dO(),
        [StringCache.GetString127()] = StringCache.@do(),
        [StringCache.GetString131()] = StringCache.dP(),
        [StringCache.dp()] = StringCache.dQ(),
        [StringCache.dq()] = StringCache.dR(),
        [StringCache.GetString136()] = StringCache.dr(),
        [StringCache.GetString141()] = StringCache.dS(),
        [StringCache.GetString147()] = StringCache.ds(),
        [StringCache.GetString151()] = StringCache.dT(),
        [StringCache.dt()] = StringCache.dU(),
        [StringCache.du()] = StringCache.dV(),
        [StringCache.dv()] = StringCache.dW(),
        [StringCache.dw()] = StringCache.dX(),
        [StringCache.dx()] = StringCache.dY(),
        [StringCache.dy()] = StringCache.dZ(),
        [StringCache.dz()] = StringCache.EA(),
        [StringCache.Ea()] = StringCache.EB(),
        [StringCache.Eb()] = StringCache.EC(),
        [StringCache.Ec()] = StringCache.ED(),
        [StringCache.Ed()] = StringCache.EE(),
        [StringCache.Ee()] = StringCache.EF(),
        [StringCache.Ef()] = StringCache.EG(),
        [StringCache.Eg()] = StringCache.EH(),
        [StringCache.Eh()] = StringCache.EI(),
        [StringCache.Ei()] = StringCache.EJ(),
        [StringCache.Ej()] = StringCache.EK(),
        [StringCache.Ek()] = StringCache.EL(),
        [StringCache.El()] = StringCache.EM(),
        [StringCache.GetString1()] = StringCache.Em(),
        [StringCache.GetString3()] = StringCache.EN(),
        [StringCache.GetString5()] = StringCache.En(),
        [StringCache.GetString7()] = StringCache.EO(),
        [StringCache.Eo()] = StringCache.EP(),
        [StringCache.Ep()] = StringCache.dH(),
        [StringCache.EQ()] = StringCache.dI(),
        [StringCache.Eq()] = StringCache.ER(),
        [StringCache.Er()] = StringCache.dL(),
        [StringCache.ES()] = StringCache.Es(),
        [StringCache.ET()] = StringCache.dK(),
        [StringCache.Et()] = StringCache.EU(),
        [StringCache.Eu()] = StringCache.EV(),
        [StringCache.Ev()] = StringCache.EW(),
        [StringCache.Ew()] = StringCache.EX(),
        [StringCache.Ex()] = StringCache.EY(),
        [StringCache.Ey()] = StringCache.EZ(),
        [StringCache.Ez()] = StringCache.eA(),
        [StringCache.ea()] = StringCache.eB(),
        [StringCache.eb()] = StringCache.eC(),
        [StringCache.ec()] = StringCache.eD(),
        [StringCache.ed()] = StringCache.eE(),
        [StringCache.ee()] = StringCache.eF(),
        [StringCache.ef()] = StringCache.eG(),
        [StringCache.eg()] = StringCache.eH(),
        [StringCache.eh()] = StringCache.dn(),
        [StringCache.eI()] = StringCache.dr(),
        [StringCache.ei()] = StringCache.dY(),
        [StringCache.eJ()] = StringCache.dV(),
        [StringCache.ej()] = StringCache.EA(),
        [StringCache.eK()] = StringCache.ED(),
        [StringCache.ek()] = StringCache.EC(),
        [StringCache.eL()] = StringCache.dQ(),
        [StringCache.el()] = StringCache.EK(),
    };
}
