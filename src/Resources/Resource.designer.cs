// The resource ids that the Android build gives Resources/values (strings.xml, styles.xml).

namespace NorroLix.Droid
{
    public partial class Resource
    {
        public partial class String
        {
            public const int gc_Ok = 0x7f0b0000;
            public const int form_server_url = 0x7f0b0001;
        }
    }
}

namespace NorroLix
{
    public partial class Resource
    {
        public partial class Style
        {
            public const int WaitDialogTheme = 0x7f0c0000;
        }
    }
}
