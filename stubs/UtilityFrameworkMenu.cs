/*
 * Stand-in for another mod's menu settings, which the recorder finds by name at run time.
 */
namespace UtilityFrameworkMenu
{
    public class MenuSettings
    {
        public bool breakRecorderPerformance = true;
    }

    public class MenuMod
    {
        public static MenuSettings settings = new MenuSettings();
    }
}
