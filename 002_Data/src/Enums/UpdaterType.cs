namespace Data.Enums
{
    public enum UpdaterType
    {
        None,
        AutoRepo,
        Server
    }
}
