// Stand-in for the Android host: binding namespaces the app imports but uses nothing from. Each
// holds one internal marker so that its using directive resolves.
namespace Android.Hardware { static class Imported { } }
namespace Android.Runtime { static class Imported { } }
namespace Android.Text.Style { static class Imported { } }
namespace Android.Views.Accessibility { static class Imported { } }
namespace Android.Views.Animations { static class Imported { } }
namespace Android.Views.InputMethods { static class Imported { } }
namespace Android.Webkit { static class Imported { } }
namespace AndroidX.Core.View { static class Imported { } }
namespace AndroidX.DocumentFile.Provider { static class Imported { } }
namespace AndroidX.Media3.DataSource.Cache { static class Imported { } }
namespace Java.Interop { static class Imported { } }
namespace Java.Util { static class Imported { } }
