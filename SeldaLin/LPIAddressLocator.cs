using System;
using System.Net;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SeldaLin
{
    public class LPIAddressLocator
    {
        /// <summary>
        /// Returns false when no exact single address is found, true when the status is not 200, or
        /// a string array of coordinates on an exact match.
        /// </summary>
        public object  LocateAddress(string houseNumber, string roadName, string roadType,string suburbName, string postCode, string crsProjection = "EPSG%3A4326")
    {
            // The default projection is already percent-encoded, so it is appended to the query
            // unchanged.
            string url = "http://maps.six.nsw.gov.au/services/public/Address_Location?houseNumber="+Uri.EscapeDataString(houseNumber)+"&roadName="+Uri.EscapeDataString(roadName)+"&roadType="+Uri.EscapeDataString(roadType)+"&suburb="+Uri.EscapeDataString(suburbName)+"&postCode="+Uri.EscapeDataString(postCode)+"&projection="+crsProjection;
            WebRequest request = WebRequest.Create(url);

            // If required by the server, set the credentials.
            request.Credentials = CredentialCache.DefaultCredentials;

            // Get the response.
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A status other than 200 arrives as an exception that carries the response.
                response = ex.Response;
            }

                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    // Get the stream containing content returned by the server.
                    // The using block ensures the stream is automatically closed.
                    using (Stream dataStream = response.GetResponseStream())
                    {
                        // Open the stream using a StreamReader for easy access.
                        StreamReader reader = new StreamReader(dataStream);
                        // Read the content.
                        string responseFromServer = reader.ReadToEnd();                        

                        // Parse the JSON object
                        JObject locatorResponse =(JObject) JsonConvert.DeserializeObject(responseFromServer);                        

                        // addressResult must exist in the reply; indexing a missing key yields
                        // null and the chained lookups throw.
                        string errMsg =locatorResponse["addressResult"]["errMsg"].ToString();
                        // numRecs arrives as JSON and is converted through its string form; a
                        // missing field throws before the switch.
                        int recordsFound =Conversions.ToInteger( locatorResponse["addressResult"]["numRecs"].ToString());
                        JToken searchMethod = locatorResponse["addressResult"]["searchMethod"];

               
                        // Only a single record can yield coordinates; zero or several records
                        // return false.
                        switch(recordsFound)
                            {
                            case 0:
                                return false;
                            case 1:
                                // Input Parameters Found
                                // Find expected values
                                JArray methodDescriptions = (JArray)searchMethod["methodDescriptions"];
                                // Each stage must find its description for the next to run; a
                                // missing description at any stage returns false.
                                bool searchFound = JArraySearch(methodDescriptions, "Input parameters matched");
                                if (searchFound) {
                                    // Continue - Single Address Returned
                                    // Find expected values
                                    searchFound = JArraySearch(methodDescriptions, "Address Returned");
                                    if (searchFound) {
                                        // Find expected values
                                        // The service reports this description when it substitutes
                                        // a nearby house number, so its presence means the point
                                        // is not for the requested address.
                                        searchFound = JArraySearch(methodDescriptions, "Closest house number found");
                                        if (searchFound) {
                                            // Not an exact match
                                            return false;
                                        }
                                        else {
                                            // Exact match - return the address point
                                            return new[] { locatorResponse["addressResult"]["addresses"][0]["addressPoint"]["centreY"].ToString(), locatorResponse["addressResult"]["addresses"][0]["addressPoint"]["centreX"].ToString() };
                                        }
                                    }
                                    else {
                                        return false;
                                    }

                                }
                                else {
                                    return false;
                                }
                               
                         
                            default:
                                // Too many results
                                return false;
                            }
                   
                    }
                }
                else {
                // The response is closed here only; the 200 path returns from inside the using
                // block.
                response.Close();
                return true;
            }

        }

        // Private Functions
        static private bool JArraySearch(JArray targetArray, string searchVal)
        {

            // An empty array leaves this false.
            bool searchFound = false;
            var arrValue = targetArray.Children();
            foreach (JValue testVal in arrValue)
            {
              
                // The match is whole-string and case-sensitive against the token's text.
                if (testVal.ToString() == searchVal)
                {
                    searchFound = true;
                    break;
                    
                }
                else
                {
                    searchFound = false;
                }

            }
            return searchFound;
        }
    }
}
