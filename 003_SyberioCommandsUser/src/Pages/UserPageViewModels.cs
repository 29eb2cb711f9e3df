/*
 * Display models for the user pages' lists of assignments, machines, sessions, transactions and
 * features. Most are plain property bags. The computed properties turn state into WPF Visibility
 * values, and several read CurrentUserContext.Current on each get, so they reflect the user's seat
 * permission at the time a binding reads them. Machine unbind decisions are delegated to
 * LicenseDetailsRules, which receives the server's unbind state string and, for the button, the
 * permission flag.
 */
using System;
using System.Windows;
using IxveLor.Contracts.Features;
using IxveLor.Infrastructure.ApiClient;
using IxveLor.Infrastructure.Security;

namespace Syberio.Commands.User.Pages
{
    /// <summary>
    /// 用户绑定显示项数据模型。
    /// </summary>
    internal class UserAssignmentItemViewModel
    {
        public Guid UserId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string AssignedAtText { get; set; } = string.Empty;
        /// <summary>
        /// Recomputed on each read; these classes do not implement INotifyPropertyChanged, so a
        /// permission change shows only when the binding re-reads the value.
        /// </summary>
        public Visibility UnassignButtonVisibility =>
            CurrentUserContext.Current.CanManageSeats ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 机器绑定显示项数据模型。
    /// 附带解绑状态推导。
    /// </summary>
    internal class MachineItemViewModel
    {
        private static IxveLor.Infrastructure.Localization.LocalizationService Loc =>
            IxveLor.Infrastructure.Localization.LocalizationService.Instance;

        public Guid MachineId { get; set; }
        public string MachineName { get; set; } = string.Empty;
        public string OsText { get; set; } = string.Empty;
        public string AssignedAtText { get; set; } = string.Empty;
        public string LastSeenText { get; set; } = string.Empty;

        /// <summary>
        /// 解绑状态（服务端返回的 unbindState 字符串），点击权威判定永远在服务器侧。
        /// </summary>
        public string? UnbindState { get; set; }

        /// <summary>可解绑时刻（UTC）。</summary>
        public DateTime? UnbindAllowedFrom { get; set; }

        // --- 解绑按钮可见性 / 可用性 ---
        public Visibility UnbindButtonVisibility
        {
            get
            {
                // Visibility and enabled state are decided by separate rule calls, so the button
                // can be visible but disabled when the rules say so.
                var shown = LicenseDetailsRules.UnbindButtonShown(
                    UnbindState, CurrentUserContext.Current.CanManageSeats);
                return shown ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool UnbindButtonEnabled =>
            LicenseDetailsRules.UnbindButtonEnabled(
                UnbindState, CurrentUserContext.Current.CanManageSeats);

        // --- 灰显状态下的原因文案 ---
        public Visibility UnbindCooldownNoteVisibility
        {
            get
            {
                // The cooldown note depends only on the unbind state, not on the user's
                // permission.
                var byState = LicenseDetailsRules.UnbindCooldownNoteShown(UnbindState);
                return byState ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public string UnbindCooldownNoteText
        {
            get
            {
                // 后端给精确解绑时间时，标注「可在 X 之后解绑」。
                if (UnbindAllowedFrom.HasValue)
                {
                    // The UTC time is converted to local time before the date is taken, so near
                    // midnight the shown day can differ from the UTC day; the format is a fixed
                    // day.month.year.
                    var at = UnbindAllowedFrom.Value.ToLocalTime().ToString("dd.MM.yyyy");
                    return string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Loc["License_UnbindAvailableFromFmt"],
                        at);
                }
                // Without an exact unlock time, the note falls back to the generic no-data text.
                return Loc["AdminQueue_NoData"];
            }
        }
    }

    /// <summary>
    /// 会话显示 ViewModel（会话列表 + 强制踢出）。
    /// 纯展示，无业务副作用。
    /// </summary>
    internal class SessionDisplayItem
    {
        public Guid SessionId { get; set; }
        public Guid UserId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public bool IsCurrentSession { get; set; }
        public string ClientInfo { get; set; } = string.Empty;
        public string StartedAtText { get; set; } = string.Empty;
        public string HeartbeatText { get; set; } = string.Empty;
        public bool IsExpiringSoon { get; set; }
        public string StatusIcon { get; set; } = "🟢";
        public string ExpiringSoonText { get; set; } = string.Empty;

        public Visibility CurrentBadgeVisibility =>
            IsCurrentSession ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ExpiringSoonVisibility =>
            IsExpiringSoon ? Visibility.Visible : Visibility.Collapsed;

        public Visibility KillButtonVisibility
        {
            get
            {
                // The current session never gets a kill button. Seat managers can kill any other
                // session; other users can kill only their own, matched by user id. An unknown
                // user id hides the button.
                if (IsCurrentSession)
                    return Visibility.Collapsed;
                var context = CurrentUserContext.Current;
                if (context.CanManageSeats)
                    return Visibility.Visible;
                return context.UserId.HasValue && context.UserId.Value == UserId
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// 交易记录显示项数据模型。
    /// </summary>
    internal class TransactionItemViewModel
    {
        public Guid TransactionId { get; set; }
        public string DateText { get; set; } = string.Empty;
        public string TypeText { get; set; } = string.Empty;
        public string AmountText { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        /// <summary>
        /// Holds the raw status value alongside the localized StatusText.
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// 功能点显示项数据模型。
    /// </summary>
    internal class FeatureItemViewModel
    {
        public string StatusIcon { get; set; } = "✅";
        public string FeatureCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsLocked { get; set; }
        public string? LimitText { get; set; }
        public string LockedText { get; set; } = string.Empty;

        public Visibility LockedVisibility =>
            IsLocked ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A null or empty LimitText hides the limit row.
        /// </summary>
        public Visibility LimitVisibility =>
            string.IsNullOrEmpty(LimitText) ? Visibility.Collapsed : Visibility.Visible;
    }
}
