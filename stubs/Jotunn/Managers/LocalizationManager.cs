// Stand-in for Jotunn: hands out the mod's (English) localization
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager s_instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance
        {
            get { return s_instance ?? (s_instance = new LocalizationManager()); }
        }

        /// <summary>
        /// Every caller gets the same object here, while Jotunn gives each calling mod its own
        /// localization.
        /// </summary>
        public CustomLocalization GetLocalization()
        {
            return _localization;
        }
    }
}
