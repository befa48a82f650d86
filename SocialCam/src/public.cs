/*
 * Shared app settings and HTTP helpers. The two callback helpers each create their own HttpClient
 * against ServerAddress under the api/taashub/ path and exchange JSON. They report only through
 * SuccessDelegate or ErrorDelegate and are async void, so callers cannot await them and must
 * handle results inside the callbacks. The country list helper returns an awaitable list instead.
 * IsValidEmail is a standalone regex check with a time limit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using SocialCam.Models;
using System.Text.RegularExpressions;

namespace SocialCam
{
    public static class Public
    {
        /// <summary>
        /// Every request reads this value when it builds its client, so changing it affects only
        /// later calls.
        /// </summary>
        public static string ServerAddress = "http://www.gameserver.example/";

        public static double PlayerItemOpacityValue = 0.3;
        public static double FoldOpacityValue = 0.45;
        public static double SeenOpacityValue = 0.7;

        public static int UI_PLAYER_LIMIT = 14;

        public static async void HttpPostByStringContent(string ApiMethod, Object Obj, SuccessDelegate OnSuccessfunc, ErrorDelegate OnErrorfunc)
        {
            var client = new HttpClient();
            try
            {
                client.BaseAddress = new Uri(ServerAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // The base address ends in a slash and this path has no leading slash, so the path
                // is appended under the base address. ApiMethod is inserted as given.
                var BaseString = "api/taashub/" + ApiMethod;
                // serialize input object to a json string and create a string content
                var jsonReq = JsonConvert.SerializeObject(Obj);


                HttpResponseMessage response = await client.PostAsync(BaseString, new StringContent(jsonReq, Encoding.UTF8, "application/json"));

                if (response.IsSuccessStatusCode)
                {
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The body goes through two JSON steps before it reaches the success callback
                    // as a JObject. An exception from either step, or from the callback itself,
                    // lands in the catch below and reaches the error callback.
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseString);
                    JObject jsonResult = JObject.Parse(jsonResponse);
                    OnSuccessfunc(jsonResult);
                }
                else if (OnErrorfunc != null)
                {
                    // The error callback gets the status code's name, such as NotFound, together
                    // with ApiMethod, so one handler can tell calls apart.
                    OnErrorfunc(response.StatusCode.ToString(), ApiMethod);
                }
            }
            catch (Exception ex)
            {
                // An unreachable server or a timeout goes to the error callback, not out of this
                // async void method.
                if (OnErrorfunc != null)
                    OnErrorfunc(ex.Message, ApiMethod);
            }
            finally
            {
                client.Dispose();
            }

        }



        public static async void HttpGetBy(string ApiMethod, string Parameters, SuccessDelegate OnSuccessfunc, ErrorDelegate OnErrorfunc)
        {

            var client = new HttpClient();
            try
            {
                client.BaseAddress = new Uri(ServerAddress);
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Parameters is appended with no separator, so the caller must supply any leading
                // slash or question mark.
                var BaseString = "api/taashub/" + ApiMethod + Parameters;

                HttpResponseMessage response = await client.GetAsync(BaseString);

                if (response.IsSuccessStatusCode)
                {
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    dynamic jsonResponse = JsonConvert.DeserializeObject(responseString);
                    JObject jsonResult = JObject.Parse(jsonResponse);

                    OnSuccessfunc(jsonResult);
                }
                else if (OnErrorfunc != null)
                {
                    OnErrorfunc(response.StatusCode.ToString(), ApiMethod);
                }
            }
            catch (Exception ex)
            {
                // An unreachable server or a timeout goes to the error callback, not out of this
                // async void method.
                if (OnErrorfunc != null)
                    OnErrorfunc(ex.Message, ApiMethod);
            }
            finally
            {
                client.Dispose();
            }
        }


        /// <summary>
        /// With no catch here, network and parse errors reach the awaiting caller through the
        /// returned Task.
        /// </summary>
        public static async Task<List<CountryCode>> HttpGetFullCountryInfo()
        {

            var CountryCodes = new List<CountryCode>();
            var client = new HttpClient();
            try
            {
                client.BaseAddress = new Uri("http://www.oorsprong.org");
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var BaseString = "websamples.countryinfo/CountryInfoService.wso/FullCountryInfoAllCountries/JSON";
                HttpResponseMessage response = await client.GetAsync(BaseString);

                if (response.IsSuccessStatusCode)
                {
                    var responseString = response.Content.ReadAsStringAsync().Result;
                    CountryCodes = JsonConvert.DeserializeObject<List<CountryCode>>(responseString);
                    return CountryCodes;
                }

            }
            finally
            {
                client.Dispose();
            }
            // A response that is not a success yields the empty list created above rather than
            // null.
            return CountryCodes;
        }

        /// <summary>
        /// The regex accepts a local part that is either quoted or dotted alphanumerics, followed
        /// by a domain that is either a bracketed dotted quad or dotted labels. IgnoreCase lets
        /// uppercase letters pass, and matching is limited to 250 ms.
        /// </summary>
        public static bool IsValidEmail(string strIn)
        {
            bool _isEmail = false;
            // Return true if strIn is in valid e-mail format.
            if (String.IsNullOrEmpty(strIn))
                return false;

            // Return true if strIn is in valid e-mail format. 
            try
            {
                _isEmail = Regex.IsMatch(strIn,
                      @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                      @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                      RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                // A match that runs past the time limit counts as invalid rather than throwing to
                // the caller.
                _isEmail = false;
            }
            return _isEmail;
        }
    }
}
