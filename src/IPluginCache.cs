
/*
 * Exposes an active cache and a separate replacement cache, with calls to create the replacement
 * and to activate it, plus an enabled flag.
 */
namespace CyreTro.MediaServer {
    public interface IPluginCache
    {
        ICache Active {
            get;
        }
        ICache Replacement {
            get;
        }
        void CreateReplacement();
        void ActivateReplacement();
        bool Enabled {
            get;
            set;
        }
        bool HasSettings {
            get;
        }
    }
}
