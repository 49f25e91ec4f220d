// What the Android build generates from Resources/ for Resource.cs to inherit: the ids the code names.
namespace _Microsoft.Android.Resource.Designer;

public class ResourceConstant
{
    public class Drawable
    {
        public const int ic_launcher = 0x7f050055;
        public const int evvadex_mark = 0x7f050056;
        public const int wood = 0x7f050057;
        // 2131034200, the library rows' thumbnail.
        public const int logo = 0x7f050058;
    }

    public class Mipmap
    {
        public const int ic_launcher = 0x7f0a0000;
        public const int ic_launcher_round = 0x7f0a0001;
        public const int appicon = 0x7f0a0002;
    }
}
