namespace Syberio.Commands.User.Resources;

/// <summary>The panel's fixed texts, one member a key in the style of a generated resource class.</summary>
public static class UserStrings
{
    public static string LibraryModelTestsRegisterNotStubbedException => "Machine registration is not stubbed.";
    public static string LibraryModelTestsLoadListsNotStubbedException => "The offline lists fetch is not stubbed.";
    public static string LibraryModelTestsLoadLicensesNotStubbedException => "The licences fetch is not stubbed.";
    public static string LibraryModelLibraryPageLogContext => "LibraryPage";
}
