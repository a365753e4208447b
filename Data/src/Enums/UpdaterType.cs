/*
 * Lists the updater kinds, where Repository is an alias with the same value as AutoRepo.
 */
namespace Data.Enums
{
    public enum UpdaterType
    {
        None,
        AutoRepo,
        Repository = AutoRepo,
        Server
    }
}
