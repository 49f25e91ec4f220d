/*
 * Exposes the build-generated Android resource constants under the app namespace through
 * inheritance.
 */
namespace EvvaDex.AndroidApp {
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant {
    }
}
