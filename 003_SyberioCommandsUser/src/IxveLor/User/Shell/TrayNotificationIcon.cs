namespace IxveLor.User
{
    /// <summary>Значок всплывающего уведомления в трее.</summary>
    public enum TrayNotificationIcon
    {
        Info,
        Warning,
    }
}
