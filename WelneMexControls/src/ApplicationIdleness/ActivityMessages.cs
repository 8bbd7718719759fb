namespace WelneMex.Controls.ApplicationIdleness
{
    public enum ActivityMessages
    {
        AppActive,
        AppIdle
    }
}
