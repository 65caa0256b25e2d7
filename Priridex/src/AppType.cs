/*
 * Identifies the application; APP_BROWSER is an alias that shares iVue's value 1.
 */
namespace Priridex
{
    public enum AppType
    {
        Captiv8 = 0,
        iVue = 1,
        APP_BROWSER = iVue
    }
}
