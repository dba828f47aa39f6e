/*
 * Static helpers shared by the pages: checks for email, mobile and plate input, a connectivity
 * probe, credit pricing and startup data. Network helpers append a path to Config.UrlForAPI with
 * Flurl, parse the JSON reply, treat a "status" of "1" as success and read results from "data".
 * GetInitialData fills the static states, councils and operators lists that other code reads
 * later.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using LinkOS.Plugin;
using LinkOS.Plugin.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Acr.UserDialogs;
using Flurl;
using Flurl.Http;


using System.Text.RegularExpressions;

namespace ParkByAgent
{
	public static class Helper
	{
		/// <summary>
		/// Reset to an empty list on every GetInitialData call, so it is non-null afterwards even
		/// when the request fails.
		/// </summary>
		public static List<MyKeyValue> states;
		public static List<Council> councils, operators;


		private const string emailRegex = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
								@"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

		public static bool IsEmail(string email)
		{
			// Matching is case-insensitive, and a match running past 250 ms throws
			// RegexMatchTimeoutException.
			return Regex.IsMatch(email, emailRegex, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
		}

		public static bool IsPhone(string phone)
		{
			// Only the length is checked: any string of 10 or more characters passes, digits or
			// not, and a null argument throws.
			return phone.Length > 9;
		}

		public static async Task<int> CalculateCredit(int areaId, TimeSpan duration)
		{
			int totalCredit = 0;

			// Duration is sent in minutes, so 1 h 30 min goes out as 90.
			Url url = Config.UrlForAPI
							.AppendPathSegment("calculateParkingCredit")
							.SetQueryParams(new
							{
								areaID = areaId,
								parkingDuration = duration.TotalMinutes,
								countryCode = GetCountryCode()
							});

			// A non-"1" status and any exception both give 0 credits, so 0 also stands for a
			// failed lookup.
			try
			{
				var response = await url.GetStringAsync();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				if (jsonObject["status"].ToString() == "1")
				{
					JToken data = jsonObject["data"];
					totalCredit = Convert.ToInt32(data["parkingCredit"].ToString());
				}
			}
			catch (Exception)
			{
				totalCredit = 0;
			}
			return totalCredit;
		}

		public static string CalculateAmount(int credit)
		{
			// With a rate of 100, 250 credits give "RM 2.50"; the double cast keeps the fraction
			// that integer division would drop.
			return string.Format("RM {0}", ((double)credit / Config.CONVERSION_RATE).ToString("0.00"));
		}

		public static async Task GetInitialData()
		{
			states = new List<MyKeyValue>(); // so that this doesn't get null

			Url url = Config.UrlForAPI
							.AppendPathSegment("initialData");

			// Only Flurl errors are caught, with the timeout listed first since it derives from
			// FlurlHttpException; a malformed or incomplete reply throws to the awaiting caller.
			try
			{
				var response = await url.GetStringAsync();

				JObject jsonObject = JsonConvert.DeserializeObject<JObject>(response);

				if (jsonObject["status"].ToString() == "1")
				{
					JToken data = jsonObject["data"];
					// load states
					foreach (JToken state in data["state"])
					{
						MyKeyValue kv = new MyKeyValue((int)state["id"], state["name"].ToString());
						states.Add(kv);
					}

					// load councils and operators
					councils = JsonConvert.DeserializeObject<List<Council>>(data["council"].ToString());
                    // When the reply has no "operator" entry, operators keeps its previous value,
                    // which is null before any successful load.
                    if (data["operator"] != null)
                    {
						operators = JsonConvert.DeserializeObject<List<Council>>(data["operator"].ToString());
					}
					
				}
			}
			catch(Flurl.Http.FlurlHttpTimeoutException)
			{
				// do nothing
			}
			catch (Flurl.Http.FlurlHttpException e)
			{
				if (e.Call.Response != null)
				{
					var content = e.Call.Response.Content.ToString();
				}
				else
				{
					var err = e.Message;
				}
			}
		}

		public static async Task<bool> IsConnected()
		{
			// The remote probe, on port 80 with a 5000 ms timeout, runs only when the device
			// reports a connection.
			bool isReachable = Plugin.Connectivity.CrossConnectivity.Current.IsConnected;

			if (isReachable)
			{
				isReachable = await Plugin.Connectivity.CrossConnectivity.Current.IsRemoteReachable("amazon.com", 80, 5000);
			}
			
			return isReachable;
		}

		// formatter plate number
		public static string FormatVehicleNumber(string vehicleNo)
		{
			// remove space 
			vehicleNo = vehicleNo.Replace(" ", "");

			// case insensitive
			vehicleNo = vehicleNo.ToUpper();

			// remove unacceptable characters
			vehicleNo = Regex.Replace(vehicleNo, @"[^A-Za-z0-9]", string.Empty);

			// For example, " wxy-12 3a" becomes "WXY123A".
			return vehicleNo;
		}

        public static string GetCountryCode()
        {
            string countryCode = "";
            string language = Config.Language;

            // Only "en" is special-cased; any other value, null included, gives "my".
            if (language == "en")
            {
                countryCode = "v";
            }
            else
            {
                countryCode = "my";
            }

            return countryCode;
        }

	}
}
