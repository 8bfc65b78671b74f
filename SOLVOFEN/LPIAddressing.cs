/*
 * Looks up one NSW street address through the Address_Location web service and keeps the
 * coordinates of the single accepted match in static fields. Locate builds the query URL and reads
 * the JSON reply. It then uses hasResult to test the reply's methodDescriptions strings and decide
 * whether to accept the first address point. Every rejection is reported in a modal message box,
 * and the call returns false instead of throwing. After a true result, the Latitude and Longitude
 * properties expose the stored values, so a caller must read them before the next call, and all
 * callers share that one static result.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
using System.IO;

namespace SOLVOFEN
{
    public class LPIAddressing
    {
        /// <summary>
        /// Hold the last accepted address point: centreY goes to Lat and centreX to Lng, in the
        /// units of the requested projection. Both stay 0 until the first success and keep their
        /// old values after a failed call.
        /// </summary>
        private static decimal Lat;
        private static decimal Lng;
        private static Array AddressData;
        /// <summary>
        /// Appended to the URL without escaping, so it must already be percent-encoded, as in the
        /// default where %3A encodes the colon of EPSG:4326.
        /// </summary>
        public static string CRSProjection = "EPSG%3A4326";
        /// <summary>
        /// When true, a reply that only found the closest house number is rejected. When false, it
        /// is accepted after an information box.
        /// </summary>
        public static bool HighAccuracy = true;

        public static bool Locate(string houseNumber, string roadName, string roadType, string suburbName, string postCode)
        {
            bool Result = false;
            // Every part but the projection is escaped, so a space or ampersand in a road name
            // cannot split the query. Empty strings are sent as empty parameters.
            string URL = "http://maps.six.nsw.gov.au/services/public/Address_Location?houseNumber=" + Uri.EscapeDataString(houseNumber) + "&roadName=" + Uri.EscapeDataString(roadName) + "&roadType=" + Uri.EscapeDataString(roadType) + "&suburb=" + Uri.EscapeDataString(suburbName) + "&postCode=" + Uri.EscapeDataString(postCode) + "&projection=" + CRSProjection;
            WebRequest request = WebRequest.Create(URL);
            // The request also goes through the default web proxy, since none is set here.
            request.Credentials = CredentialCache.DefaultCredentials;
            WebResponse response;
            // GetResponse throws for a non-success status. The filter keeps the server's error
            // response so its status can be checked below, while failures with no response at all,
            // such as an unreachable host, still reach the caller.
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = ex.Response;
            }
            // Any status other than 200 ends in the server-error box and a false result.
            if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
            {
                using (var datastream = response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(datastream);
                    string responsebody = reader.ReadToEnd();
                    var jsonData = JObject.Parse(responsebody);
                    // All three values are read from inside addressResult, so a reply without that
                    // object throws here instead of returning false.
                    string errMsg = (string)jsonData.SelectToken("addressResult").SelectToken("errMsg");
                    int numRecs = (int)jsonData.SelectToken("addressResult").SelectToken("numRecs");
                    var searchMethod = jsonData.SelectToken("addressResult").SelectToken("searchMethod");
                    // A non-null errMsg from the service, such as no road found, is shown as it is
                    // and the call returns false.
                    if (errMsg is null)
                    {
                        JObject searchObject = (JObject)searchMethod;
                        // Checks run from broad to narrow: an address returned, exactly one
                        // record, input parameters matched, then the house-number accuracy rule.
                        if (hasResult("Address Returned", searchObject))
                        {
                            // Zero or several records return false without any message. For
                            // example, one house number found in two suburbs when suburb and
                            // postcode are empty gives numRecs 2.
                            if (numRecs == 1)
                            {
                                var addresses = jsonData.SelectToken("addressResult").SelectToken("addresses");
                                // Without this description, for example when the postcode does not
                                // fit the road, the match is refused.
                                if (hasResult("Input parameters matched", searchObject))
                                {
                                    if (HighAccuracy)
                                    {
                                        // Only an exact house number passes here. A request for
                                        // number 14 that the service answers with a neighbouring
                                        // house gives the error box.
                                        if (!hasResult("Closest house number found", searchObject))
                                        {
                                            // numRecs is 1, so the first address is the only one.
                                            // Each JSON number is turned into text and then into a
                                            // decimal.
                                            Lat = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreY").ToString());
                                            Lng = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreX").ToString());
                                            AddressData = addresses.ToArray();
                                            Result = true;
                                        }
                                        else
                                        {
                                            Interaction.MsgBox("Accurate Address not found", MsgBoxStyle.Critical, "Addressing Error");
                                        }
                                    }
                                    else
                                    {
                                        // Both branches store the same point. The closest-match
                                        // branch only adds an information box, which blocks until
                                        // it is closed.
                                        if (hasResult("Closest house number found", searchObject))
                                        {
                                            Interaction.MsgBox("Closest house number found", MsgBoxStyle.Information, "Closest Address Matched");
                                            Lat = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreY").ToString());
                                            Lng = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreX").ToString());
                                            AddressData = addresses.ToArray();
                                            Result = true;
                                        }
                                        else
                                        {
                                            Lat = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreY").ToString());
                                            Lng = Conversions.ToDecimal(addresses[0].SelectToken("addressPoint").SelectToken("centreX").ToString());
                                            AddressData = addresses.ToArray();
                                            Result = true;
                                        }
                                    }
                                }
                                else
                                {
                                    Interaction.MsgBox("Invalid Search Parameters", MsgBoxStyle.Critical, "Addressing Error");
                                }

                            }
                        }
                        else
                        {
                            Interaction.MsgBox(errMsg, MsgBoxStyle.Critical, "Addressing Error");
                        }
                    }
                    else
                    {
                        Interaction.MsgBox(errMsg, MsgBoxStyle.Critical, "Addressing Error");
                    }
                }
            }
            else
            {
                Interaction.MsgBox("Addressing Server Error", MsgBoxStyle.Critical, "Addressing Error");
            }
            response.Close();
            return Result;
        }

        /// <summary>
        /// Returns the stored decimal boxed as object, so comparing it with a boxed double through
        /// Equals is false. Callers must unbox to decimal first.
        /// </summary>
        public static object Latitude
        {
            get
            {
                return Lat;
            }
        }

        public static object Longitude
        {
            get
            {
                return Lng;
            }
        }

        /// <summary>
        /// Returns true when any element of haystack's methodDescriptions array equals needle
        /// exactly, case included. A missing or non-array methodDescriptions gives false. Each
        /// element is cast to JValue, so the array must hold plain values only.
        /// </summary>
        private static bool hasResult(string needle, JObject haystack)
        {
            bool Result = false;
            if (haystack.SelectToken("methodDescriptions") is JArray)
            {
                foreach (JValue result in haystack.SelectToken("methodDescriptions"))
                {
                    if ((string)result == needle)
                        Result = true;
                }
            }
            return Result;
        }
    }
}
