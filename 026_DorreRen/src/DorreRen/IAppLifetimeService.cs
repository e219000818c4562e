namespace DorreRen
{
    /// <summary>
    /// Ends the desktop tool (App.LifetimeService); PackDB and DropDB each implement it with their
    /// AppLifetimeService.
    /// </summary>
    public interface IAppLifetimeService
    {
        void Shutdown();
    }
}
