/*
 * Holds the app's shared constants and exposes persisted device settings as static properties,
 * each reading and writing one key through the Plugin.Settings store returned by AppSettings.
 * Getters fall back to a fixed default whenever a key was never written or has been removed, so
 * callers never receive a missing value. UrlForAPI builds the server base address from an optional
 * text file, reached through an IInfoService obtained from DependencyService. Clear removes the
 * session and profile keys but leaves device preferences such as printer, language and user name
 * in place.
 */
using Plugin.Settings.Abstractions;
using Plugin.Settings;
using ParkByAgent.Translation;
using Xamarin.Forms;

namespace ParkByAgent
{
    public static class Config
    {
        public enum TransactionType
        {
            PayParking,
            ExtendParking,
            SellCredit,
            AddPermit,
            ExtendPermit,
            AddReserveBay,
            ExtendReserveBay,
            PayCompound,
            Topup
        }

        public enum PrinterType
        {
            Zebra,
            Network
        }

        public const int CONVERSION_RATE = 100;
        /// <summary>
        /// Unlike the constants around it, this is a static field because its value comes from
        /// localized resources; it takes the resource value in effect when the class is first used
        /// and keeps it unless reassigned.
        /// </summary>
        public static string TIME_FORMAT = AppResources.TimeFormat;
        /// <summary>
        /// "hh" is a 12-hour clock, so these formats rely on the "tt" AM/PM designator to tell
        /// morning from afternoon.
        /// </summary>
        public const string DATE_FORMAT = "dd/MM/yyyy hh:mm tt";
        public const string DATE_FORMAT_NO_TIME = "dd/MM/yyyy ";
        public const string API_DATE_FORMAT = "yyyy-MM-dd ";
        public const string API_DATE_TIME_FORMAT = "yyyy-MM-dd hh:mm tt";
        public const string DRAWER_COLOR = "#1f2428";
        public const string DRAWER_TEXT_COLOR = "#a6a6a6";
        public const string DEFAULT_API_URL = ".citylot.example/m/Agent/";
        public const string API_URL_FILENAME = "url.txt";
        /// <summary>
        /// These strings are the storage keys themselves; renaming one orphans any value already
        /// saved under the old name, and the getter will then return its default.
        /// </summary>
        public const string KEY_ACCESS_TOKEN = "accessToken";
        public const string KEY_ACCESS_CODE = "accessCode";
        public const string KEY_AGENT_CODE = "agentCode";
        public const string KEY_AGENT_COMPANY = "agentCompany";
        /// <summary>
        /// Private keys are reachable only through the matching properties below; UserName has no
        /// public key constant.
        /// </summary>
        const string KEY_USERNAME = "username";

        public const string KEY_COMPANY_REGNO = "companyRegNo";
        public const string KEY_GST_NO = "gstNo";
        public const string KEY_WEBSITE = "website";
        public const string KEY_MOBILE_NO = "mobileNo";
        public const string KEY_FAX = "fax";
        public const string KEY_ADDRESS_1 = "address1";
        public const string KEY_ADDRESS_2 = "address2";
        public const string KEY_ADDRESS_POSTCODE = "postcode";
        public const string KEY_ADDRESS_CITY = "city";
        public const string KEY_ADDRESS_STATE = "state";
        public const string KEY_FULL_NAME = "name";
        public const string KEY_EMAIL = "email";
        const string KEY_BALANCE = "creditBalance";
        static readonly int balanceDefault = 0;
        const string KEY_BALANCE_ALERT = "balanceAlert";

        const string KEY_SUMMON_PER_PAGE = "summonPerPage";
        const string KEY_PRINTER_TYPE = "printerType";
        const string KEY_PRINTER_NAME = "printerName";
        const string KEY_PRINTER_ADDRESS = "printerAddress";
        public const string KEY_LANGUAGE = "lang";
        const string KEY_SHOW_OFF_BLUETOOTH = "ShowOffBluetooth";

        /// <summary>
        /// Defaults returned by the getters while the corresponding key is absent, including after
        /// Clear removes it.
        /// </summary>
        static readonly string userNameDefault = "username";
        static readonly string nameDefault = "Your Name";
        static readonly string emailDefault = "yourname@gmail.com";
        static readonly int balanceAlertDefault = 500;
        static readonly int summonPerPageDefault = 10;
		static readonly string languageDefault = "ms";

        /// <summary>
        /// Returns CrossSettings.Current on every access, and every property and Clear go through
        /// it, so all values share one persistent store.
        /// </summary>
        public static ISettings AppSettings
        {
            get
            {
                return CrossSettings.Current;
            }
        }

        #region Setting Constants

        /// <summary>
        /// Empty string while no token is stored; pages send this value as access_token in their
        /// API queries.
        /// </summary>
        public static string AccessToken
        {
            get { return AppSettings.GetValueOrDefault(KEY_ACCESS_TOKEN, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ACCESS_TOKEN, value); }
        }

        public static string AccessCode
        {
            get { return AppSettings.GetValueOrDefault(KEY_ACCESS_CODE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ACCESS_CODE, value); }
        }

        public static string AgentCode
        {
            get { return AppSettings.GetValueOrDefault(KEY_AGENT_CODE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_AGENT_CODE, value); }
        }

        public static string UserName
        {
            get { return AppSettings.GetValueOrDefault(KEY_USERNAME, userNameDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_USERNAME, value); }
        }

        public static string FullName
        {
            get { return AppSettings.GetValueOrDefault(KEY_FULL_NAME, nameDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_FULL_NAME, value); }
        }

        public static string Email
        {
            get { return AppSettings.GetValueOrDefault(KEY_EMAIL, emailDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_EMAIL, value); }
        }

        public static int Balance
        {
            get { return AppSettings.GetValueOrDefault(KEY_BALANCE, balanceDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_BALANCE, value); }
        }

        public static string MobilePhone
        {
            get { return AppSettings.GetValueOrDefault(KEY_MOBILE_NO, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_MOBILE_NO, value); }
        }

        public static string AgentCompany
        {
            get { return AppSettings.GetValueOrDefault(KEY_AGENT_COMPANY, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_AGENT_COMPANY, value); }
        }

        public static string CompanyRegNo
        {
            get { return AppSettings.GetValueOrDefault(KEY_COMPANY_REGNO, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_COMPANY_REGNO, value); }
        }

        public static string GstNo
        {
            get { return AppSettings.GetValueOrDefault(KEY_GST_NO, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_GST_NO, value); }
        }

        public static string Website
        {
            get { return AppSettings.GetValueOrDefault(KEY_WEBSITE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_WEBSITE, value); }
        }

        public static string Fax
        {
            get { return AppSettings.GetValueOrDefault(KEY_FAX, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_FAX, value); }
        }

        public static string Address1
        {
            get { return AppSettings.GetValueOrDefault(KEY_ADDRESS_1, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ADDRESS_1, value); }
        }

        public static string Address2
        {
            get { return AppSettings.GetValueOrDefault(KEY_ADDRESS_2, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ADDRESS_2, value); }
        }

        public static string Postcode
        {
            get { return AppSettings.GetValueOrDefault(KEY_ADDRESS_POSTCODE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ADDRESS_POSTCODE, value); }
        }

        public static string City
        {
            get { return AppSettings.GetValueOrDefault(KEY_ADDRESS_CITY, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ADDRESS_CITY, value); }
        }

        public static string State
        {
            get { return AppSettings.GetValueOrDefault(KEY_ADDRESS_STATE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_ADDRESS_STATE, value); }
        }

        /// <summary>
        /// Stored as an int, and reads as 500 until something writes the key.
        /// </summary>
        public static int BalanceAlert
        {
            get { return AppSettings.GetValueOrDefault(KEY_BALANCE_ALERT, balanceAlertDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_BALANCE_ALERT, value); }
        }

        /// <summary>
        /// Reads as 10 until set, and Clear resets it to that default by removing the key.
        /// </summary>
        public static int SummonPerPage
        {
            get { return AppSettings.GetValueOrDefault(KEY_SUMMON_PER_PAGE, summonPerPageDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_SUMMON_PER_PAGE, value); }
        }

        public static string PrinterSelectedType
        {
            get { return AppSettings.GetValueOrDefault(KEY_PRINTER_TYPE, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_PRINTER_TYPE, value); }
        }

        public static string PrinterName
        {
            get { return AppSettings.GetValueOrDefault(KEY_PRINTER_NAME, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_PRINTER_NAME, value); }
        }

        public static string PrinterAddress
        {
            get { return AppSettings.GetValueOrDefault(KEY_PRINTER_ADDRESS, ""); }
            set { AppSettings.AddOrUpdateValue(KEY_PRINTER_ADDRESS, value); }
        }

        /// <summary>
        /// Reads as "ms" until a language is stored; Clear does not touch this key.
        /// </summary>
        public static string Language
        {
            get { return AppSettings.GetValueOrDefault(KEY_LANGUAGE, languageDefault); }
            set { AppSettings.AddOrUpdateValue(KEY_LANGUAGE, value); }
        }

        /// <summary>
        /// Defaults to true, so the flag is on for a fresh install until explicitly set to false.
        /// </summary>
        public static bool ShowOffBluetooth
        {
            get { return AppSettings.GetValueOrDefault(KEY_SHOW_OFF_BLUETOOTH, true); }
            set { AppSettings.AddOrUpdateValue(KEY_SHOW_OFF_BLUETOOTH, value); }
        }

        /// <summary>
        /// Recomputed on every read, which performs file checks through the dependency service each
        /// time a request URL is built.
        /// </summary>
        public static string UrlForAPI {
            get {
                string url = DEFAULT_API_URL;
                // Without the file the suffix is returned unchanged; the scheme and host prefixes
                // are added only inside this branch.
                if (DependencyService.Get<IInfoService>().FileExists(API_URL_FILENAME)) {
                    string domain = DependencyService.Get<IInfoService>().GetURLfromFile(API_URL_FILENAME);
                    // A file holding a complete address that already contains the suffix is
                    // treated as no override: the file is emptied and the default host is used.
                    if (domain.Contains(DEFAULT_API_URL)) {
                        domain = "";
                        DependencyService.Get<IInfoService>().SaveFileAsync(API_URL_FILENAME, "");
                    }
                    domain = domain.Trim();
                    if (string.IsNullOrEmpty(domain)) {
                        url = string.Format("https://www{0}", url);
                    } else {
                        url = string.Format("{0}{1}", domain, url);
                    }
                }

                return url;
            }
        }
        #endregion

        /// <summary>
        /// Removes the token, agent identity, profile name and email, balance and its alert
        /// threshold, and page size; afterwards the getters return their defaults, while user name,
        /// printer, language, address and Bluetooth settings survive.
        /// </summary>
        public static void Clear()
        {
            AppSettings.Remove(KEY_ACCESS_TOKEN);
            AppSettings.Remove(KEY_BALANCE);
            AppSettings.Remove(KEY_AGENT_COMPANY);
            AppSettings.Remove(KEY_EMAIL);
            AppSettings.Remove(KEY_FULL_NAME);
            AppSettings.Remove(KEY_ACCESS_CODE);
            AppSettings.Remove(KEY_AGENT_CODE);
            AppSettings.Remove(KEY_AGENT_COMPANY);
            AppSettings.Remove(KEY_FULL_NAME);
            AppSettings.Remove(KEY_EMAIL);
            AppSettings.Remove(KEY_BALANCE_ALERT);
            AppSettings.Remove(KEY_SUMMON_PER_PAGE);
        }
    }
}
