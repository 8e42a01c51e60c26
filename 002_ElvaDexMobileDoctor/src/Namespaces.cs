// Namespaces that the code imports with `using` but that hold nothing it uses: declared empty so
// the imports resolve.
namespace ElvaDex.Mobile.Doctor.Models.BindingModels.Auth { }
namespace ElvaDex.Mobile.Doctor.Utilities { }
namespace ElvaDex.Mobile.Doctor.Stores { }
namespace ElvaDex.Mobile.Doctor.Droid { }
namespace ElvaDex.Mobile.Doctor.Cores.Utils { }
namespace ElvaDex.Mobile.Doctor.Renderers.CustomSearchBar { }
namespace ElvaDex.Mobile.Doctor.Themes { }
namespace ElvaDex.Mobile.Doctor.ViewModels { }
namespace SignalRChat { }
namespace ElvaDex.Mobile.Doctor.Commons { }
namespace ElvaDex.Mobile.Doctor.MultiLanguage { }
namespace ElvaDex.Mobile.Doctor.Cores.HubManager { }
namespace ElvaDex.Mobile.Doctor.Utils { }
