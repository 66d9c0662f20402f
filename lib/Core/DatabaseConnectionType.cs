namespace Melretro.Newsfeed.Core
{
    /// <summary>
    /// Selects the connection string a database call uses. A type without its own connection
    /// string uses the Pooled one.
    /// </summary>
    public enum DatabaseConnectionType
    {
        Pooled,
        Enterprise
    }
}
