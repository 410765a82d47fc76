/*
 * Turns agent requests into HTTPS calls against a device controller's JSON API, found under the
 * /api/ path on the host in ip. Each public method takes the entry-point path from the incoming
 * NameValueCollection, usually replaces that collection with a fresh query, and passes path,
 * query, optional JSON body and verb to call. call adds Basic credentials and returns the raw
 * response text. Clearing is done either with one DELETE on a collection or by fetching a list and
 * posting an empty object to each slot. getTagId and getCardData convert between a card number
 * plus custom code and the device's dotted, pair-reversed tag-id text.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Web;

namespace DOMAgent.Service
{
    public class DOMService
    {
        /// <summary>
        /// user and password become the Basic credentials, and ip the host of every URL that call
        /// builds; the constructor sets them and each call reads them.
        /// </summary>
        public string user;
        public string password;
        public string ip;

        public DOMService(string user, string password, string ip)
        {
            this.user = user;
            this.password = password;
            this.ip = ip;
        }

        public string getDevice(NameValueCollection parameters)
        {
            string entryPoint = "device/" + parameters["DID"];
            // Only DID is taken from the caller's values; the collection is then replaced, so
            // nothing else reaches the query, which carries the two flags with empty values.
            parameters = new NameValueCollection();
            parameters["with-state"] = "";
            parameters["with-details"] = "";
            string response = call(entryPoint, parameters);
            return response;
        }

        public string getDevices(NameValueCollection parameters)
        {
            string entryPoint = "devices";
            // Incoming parameters are ignored entirely; the device list is requested with the same
            // two flags as getDevice.
            parameters = new NameValueCollection();
            parameters["with-state"] = "";
            parameters["with-details"] = "";
            string response = call(entryPoint, parameters);
            return response;
        }

        public string getDomboxInfo(NameValueCollection parameters)
        {
            string entryPoint = "dombox/info";
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string saveDatetime(NameValueCollection parameters)
        {
            string response = "";
            string entryPoint = "dombox/datetime";

            // Convert.ToDateTime parses theTime with the current culture and throws
            // FormatException on text it cannot read; that exception is not caught here.
            DateTime serverTime = Convert.ToDateTime(parameters["theTime"]);

            parameters = new NameValueCollection();
                        
            // The clock value is written as it is with a literal Z appended; no time-zone
            // conversion happens before formatting.
            Dictionary<string, string> data = new Dictionary<string, string> {
                {"datetime", serverTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'")}
            };
            string objectJson = new JavaScriptSerializer().Serialize(data);
            response = call(entryPoint, parameters, objectJson, "POST");
            return response;
        }

        public string getTags(NameValueCollection parameters)
        {
            string entryPoint = "device/" + parameters["DID"] + "/tags";
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string getTag(NameValueCollection parameters)
        {
            // A missing DID or tp-id reads as null and becomes an empty path segment.
            string entryPoint = "device/" + parameters["DID"] + "/tag/" + parameters["tp-id"];
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string getWeekSchedules(NameValueCollection parameters)
        {
            string entryPoint = "week-schedules";
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string saveWeekSchedule(NameValueCollection parameters, String objectJson)
        {
            // s-id picks the slot; posting the empty object {} here is how the delete routines
            // below clear a week schedule.
            string entryPoint = "week-schedule/" + parameters["s-id"];
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters, objectJson, "POST");
            return response;
        }

        public string getDaySchedules(NameValueCollection parameters)
        {
            string entryPoint = "day-schedules";
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string saveDaySchedule(NameValueCollection parameters, String objectJson)
        {
            // Same pattern for day schedules; deleteSchedules_DEPRECATED posts {} through this
            // method to clear a slot.
            string entryPoint = "day-schedule/" + parameters["s-id"];
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters, objectJson, "POST");
            return response;
        }

        public string saveTag(NameValueCollection parameters, String objectJSON)
        {
            // Writes one tag-permission slot: addTagPermission sends a full permission object,
            // while deleteTag and deleteTags send {} to empty the slot.
            string entryPoint = "device/" + parameters["DID"] + "/tag/" + parameters["tp-id"];
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters, objectJSON, "POST");
            return response;
        }

        public string getEvents(NameValueCollection parameters)
        {
            string entryPoint = "device/" + parameters["DID"] + "/events";
            // Filters are copied only when non-empty, so absent or blank values never appear in
            // the query.
            NameValueCollection get_parameters = new NameValueCollection();
            //Sequence ID
            if (!String.IsNullOrEmpty(parameters["sequence"]))
            {
                get_parameters["sequence"] = parameters["sequence"];
            }
            //Number of events to retrieve
            if (!String.IsNullOrEmpty(parameters["count"]))
            {
                get_parameters["count"] = parameters["count"];
            }
            //Get Events from timestamp date
            if (!String.IsNullOrEmpty(parameters["from"]))
            {
                get_parameters["from"] = parameters["from"];
            }
            string response = call(entryPoint, get_parameters);
            return response;
        }

        public string getLastEvent(NameValueCollection parameters)
        {
            // Same path as getEvents but with no sequence, count or from filter.
            string entryPoint = "device/" + parameters["DID"] + "/events";
            parameters = new NameValueCollection();
            string response = call(entryPoint, parameters);
            return response;
        }

        public string deleteTags(NameValueCollection parameters)
        {
            string response = "";
            string objectPOST = "{}";

            //Prepare to delete Tag by Tag
            string tagsJSON = getTags(parameters);

            // The tag list is fetched before this try, so a failed request propagates to the
            // caller; only parse failures and failures while posting each tag become the ERROR
            // string.
            try
            {
                JArray tagsJSONObject = JArray.Parse(tagsJSON);

                // Slot numbers come from array position, not from the JSON: with three tags where
                // the middle one has an empty tag-id, {} is posted to tag/0 and tag/2 only. The
                // counter is written into the caller's collection, which saveTag reads together
                // with DID.
                int tagCounter = 0;
                foreach (JToken child1 in tagsJSONObject.Children())
                {
                    parameters["tp-id"] = tagCounter.ToString();//From 0 to 4999

                    // Loop through properties of each JSON Tag
                    foreach (JProperty child2 in child1.Children<JProperty>())
                    {
                        if (child2.Name == "tag-id" && (string)child2.Value != "")
                        {
                            // Each slot's reply is appended, so the result is the concatenation of
                            // all replies.
                            response += saveTag(parameters, objectPOST);
                        }
                    }
                    tagCounter++;
                }
            } catch (Exception e)
            {
                return "ERROR : Cannot delete Tags from " + parameters["DID"] + ": " + e.Message;
            }

            return response;

        }

        public string deleteTags_NEW(NameValueCollection parameters)
        {
            string response = "";
            string objectPOST = "{}";

            try
            {
                // One DELETE clears all tags of the device; call writes a body only for POST, so
                // objectPOST is not sent with this request.
                string entryPoint = "device/" + parameters["DID"] + "/tags";
                parameters = new NameValueCollection();
                response = call(entryPoint, parameters, objectPOST, "DELETE");
            }
            catch (Exception e)
            {
                return "ERROR : Cannot delete Tags from " + parameters["DID"] + ": " + e.Message;
            }
            return response;
        }

        public string deleteTag(NameValueCollection parameters)
        {
            string response = "";
            string objectPOST = "{}";

            try
            {
                //tp_id = user_id
                parameters["tp-id"] = parameters["user_id"];

                // int.TryParse sets user_id to 0 when the text does not parse, so such a value
                // passes the range check; the path then uses the tp-id text as given.
                int user_id = -1;
                int.TryParse(parameters["tp-id"], out user_id);

                if (user_id < 0 || user_id > 4999)
                {
                    return "ERROR : Cannot delete User " + parameters["user_id"] + ": Tag ID must be between 0 and 4999";
                }

                // Posting {} through saveTag empties slot tp-id on device DID.
                response = saveTag(parameters, objectPOST);
                
            }
            catch (Exception e)
            {
                return "ERROR : Cannot delete User " + parameters["user_id"] + ": " + e.Message;
            }
            return response;
        }

        public string deleteTimeSchedules_NEW(NameValueCollection parameters)
        {
            string response = "";
            string objectPOST = "{}";

            try
            {
                // Both collections are cleared by DELETE in turn with one shared empty query; if
                // the first throws, the second is not attempted and the catch returns an ERROR
                // string.
                string entryPoint = "day-schedules";
                parameters = new NameValueCollection();
                response = call(entryPoint, parameters, objectPOST, "DELETE");

                entryPoint = "week-schedules";
                response += call(entryPoint, parameters, objectPOST, "DELETE");
            }
            catch (Exception e)
            {
                return "ERROR : Cannot delete Tags from " + parameters["DID"] + ": " + e.Message;
            }

            return response;
        }

        public string deleteTimeSchedules(NameValueCollection parameters)
        {
            string response = "";
            // Both lists are fetched outside the try, so request failures propagate; parse
            // failures and failures while clearing come back as an ERROR string.
            string schedulesJSON = getDaySchedules(parameters);
            string weekschedulesJSON = getWeekSchedules(parameters);

            try
            {
                JArray schedules = JArray.Parse(schedulesJSON);
                JArray weekschedules = JArray.Parse(weekschedulesJSON);

                //day
                response += deleteSchedules_DEPRECATED(parameters, schedules, "saveDaySchedule");

                //week
                response += deleteSchedules_DEPRECATED(parameters, weekschedules, "saveWeekSchedule");
            }
            catch (Exception e)
            {
                return "ERROR : Cannot delete time schedules from " + parameters["DID"] + ": " + e.Message;
            }

            return response;
        }

        /// <summary>
        /// Clears the active slots of one list by posting {} to each, choosing the endpoint from
        /// function: the text saveDaySchedule selects day schedules, any other text selects week
        /// schedules. Slot numbers come from array position, and the caller's collection receives
        /// s-id.
        /// </summary>
        private string deleteSchedules_DEPRECATED(NameValueCollection parameters, JArray schedules, string function)
        {
            string response = "";
            string objectPOST = "{}";

            int scheduleCounter = 0;

            foreach (JToken child1 in schedules.Children())
            {
                //Do not empty schedule id 1 -> unused 
                //ID=255 -> constantly on
                if (scheduleCounter < 2 || scheduleCounter == 255)
                {
                    scheduleCounter++;
                    continue;
                }
                
                parameters["s-id"] = scheduleCounter.ToString();//From 0 to 24
                
                // Loop through properties of each JSON Schedule
                foreach (JProperty child2 in child1.Children<JProperty>())
                {
                    // Only entries whose activation is something other than always-off are posted,
                    // so slots already off are left alone.
                    if (child2.Name == "activation" && (string)child2.Value != "always-off")
                    {
                        if (function == "saveDaySchedule")
                        {
                            response += saveDaySchedule(parameters, objectPOST);
                        } else
                        {
                            response += saveWeekSchedule(parameters, objectPOST);
                        }
                        
                    }
                }
                scheduleCounter++;
            }

            return response;
        }

        //addWeeklySchedule set weekly schedule with only one day schedule per week
        public string addWeeklySchedule(NameValueCollection parameters)
        {
            // tsDetails holds day entries separated by '|', each written day^spans^daySchedule,
            // where day is 0 (sun) to 6 (sat) and spans is a comma list of H:m-H:m ranges. Each
            // entry becomes one POST to day-schedule/daySchedule, then one POST to
            // week-schedule/ts_id maps each listed day to its day schedule; all replies are
            // concatenated.
            string response = "";
            
            string[] dayList = new string[] { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
            string wit_id= parameters["ts_id"];//id
            if (wit_id == "1") return "";//the 1 id is forbidden
            // int.Parse throws on a non-numeric ts_id; the exception is not caught here.
            if (int.Parse(wit_id) > 24) return "{\"success\":false,\"error-reason\":\"TS id should be max 24\"}";
            // Integer placeholders keep the dictionary's value type uniform; after serializing,
            // "id":0 and "activation":0 are replaced by the real id and the text per-day.
            Dictionary<string, int> data = new Dictionary<string, int>{
                {"activation", 0},
                {"id", 0}
            };
            string[] daySchedules = parameters["tsDetails"].Split('|');
            // The caller's values are no longer needed; this empty collection serves as the query
            // for every POST below.
            parameters = new NameValueCollection();
            foreach (var itemDay in daySchedules)
            {
                var dayDetails = itemDay.Split('^');
                string[] paramsItems = dayDetails[1].Split(',');
                string ds_id = dayDetails[2]; 
                string[][] timespansOn = new string[paramsItems.Length][];
                int ts = 0;
                foreach (var itemP in paramsItems)
                {
                    
                    var timespan = itemP.Split('-');
                    // Times are normalized to two-digit HH:mm, so 8:0 becomes 08:00; text that
                    // does not match H:m throws FormatException.
                    string start_h = DateTime.ParseExact(timespan[0], "H:m", CultureInfo.InvariantCulture).ToString("HH:mm");                    
                    string up_h = DateTime.ParseExact(timespan[1], "H:m", CultureInfo.InvariantCulture).ToString("HH:mm");
                    // 23:59 on either end is sent as 24:00, so a span can reach the end of the
                    // day.
                    start_h = (start_h == "23:59") ? "24:00" : start_h;
                    up_h = (up_h == "23:59") ? "24:00" : up_h;
                    string[] timespansOnItem = new string[2]{
                        start_h,
                        up_h
                        };
                    timespansOn[ts++] = timespansOnItem;
                }

                // Example: the entry 1^8:0-12:30,13:0-23:59^5 posts
                // {"activation":"per-timespan","timespans-on":[["08:00","12:30"],["13:00","24:00"]]}
                // to day-schedule/5 and maps mon to 5.
                Dictionary<string, object> datadays = new Dictionary<string, object> {
                    {"activation", "per-timespan"},
                    {"timespans-on", timespansOn}
                };

                string objectStrP = new JavaScriptSerializer().Serialize(datadays);
                string paths = "day-schedule/" + ds_id;

                response += call(paths, parameters, objectStrP, "POST");
                // Dictionary.Add throws on a repeated day index, after that day's schedule has
                // already been posted; days not listed are absent from the week object.
                data.Add(dayList[int.Parse(dayDetails[0])], int.Parse(ds_id));

            }
            data.Add("holiday-1", 0);
            data.Add("holiday-2", 0);
            data.Add("holiday-3", 0);
            string objectStr = new JavaScriptSerializer().Serialize(data);
            // With ts_id 3 and only Monday listed as above, the body carries
            // "activation":"per-day", "id":3, "mon":5 and the three holiday keys at 0.
            objectStr = objectStr.Replace("\"id\":0","\"id\":" + wit_id);
            objectStr = objectStr.Replace("\"activation\":0", "\"activation\":\"per-day\"");

            string path = "week-schedule/" + wit_id;
            response += call(path, parameters, objectStr, "POST");
            return response;
        }

        public string addTagPermission(NameValueCollection parameters)
        {
            string response = "";

           // deviceslist is used unchanged as the DID path segment.
           string deviceslist = parameters["deviceslist"];

           string[] itemSt, itemEd;
           DateTime startDate, endDate;
           // Dates come either as year-month-day with '-' or as day/month/year with '/'; the
           // separator found in sd decides the format for both sd and ed, and the time is midnight
           // either way.
           if (parameters["sd"].IndexOf('/') < 0)
           {
               itemSt = parameters["sd"].Split('-');
               itemEd = parameters["ed"].Split('-');
               startDate = new DateTime(int.Parse(itemSt[0]), int.Parse(itemSt[1]), int.Parse(itemSt[2]));
               endDate = new DateTime(int.Parse(itemEd[0]), int.Parse(itemEd[1]), int.Parse(itemEd[2]));
           } else
           {
               itemSt = parameters["sd"].Split('/');
               itemEd = parameters["ed"].Split('/');
               startDate = new DateTime(int.Parse(itemSt[2]), int.Parse(itemSt[1]), int.Parse(itemSt[0]));
               endDate = new DateTime(int.Parse(itemEd[2]), int.Parse(itemEd[1]), int.Parse(itemEd[0]));
           }
           // cardCustom holds three parts separated by ***: the custom code, the flag that selects
           // dom-header mode, and the card type prefix; fewer than three parts throws
           // IndexOutOfRangeException.
           string[] cardCustomArr = parameters["cardCustom"].Split(new string[] { "***" }, StringSplitOptions.None);
           string accessGroup = parameters["accessGroup"];
           string tagPermissionID = getTagId(parameters["cardID"], cardCustomArr[0], cardCustomArr[1], cardCustomArr[2]);
           string tagPermissionAuthmode = getAuthMode(cardCustomArr[1]);
           int userID = -1;
           int.TryParse(parameters["userID"], out userID);

           if (userID < 0 || userID > 4999)
           {
               return "ERROR : Cannot delete User " + parameters["user_id"] + ": Tag ID must be between 0 and 4999";
           }
           // from and to carry the midnight dates with a literal Z; week-schedule takes the
           // accessGroup text as given.
           Dictionary<string, string> tagPermissionsArray = new Dictionary<string, string> {
                {"tag-id", tagPermissionID},
                {"auth-mode", tagPermissionAuthmode},
                {"from", startDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'")},
                {"to", endDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'")},
                {"week-schedule", accessGroup},
                {"role", "normal"},
                {"readers", "control-unit"}
            };
           string tagPermissionJSON = new JavaScriptSerializer().Serialize(tagPermissionsArray);
           // The serializer writes readers as a string; this replacement turns it into a
           // one-element JSON array.
           tagPermissionJSON = tagPermissionJSON.Replace("\"control-unit\"", "[\"control-unit\"]");
            // int.Parse drops leading zeros, so 007 becomes 7 in the path.
            string tp_id = int.Parse(parameters["userID"]).ToString();
            parameters["DID"] = deviceslist;
            
            parameters["tp-id"] = tp_id;
            // An empty tag id (card ID empty or 0) turns the call into the same {} post that
            // deleteTag uses, emptying the slot.
            if (tagPermissionID == "")
            {
                tagPermissionJSON = "{}";
            }
           response += saveTag(parameters, tagPermissionJSON);

           return response;
        }

        /// <summary>
        /// Builds the device tag id: the first eight characters of cardID, taken as four
        /// two-character pairs in reverse order, then the custom code as six uppercase hex digits
        /// also pair-reversed (or 000000 when there is none), all prefixed by cardTypeDom and a
        /// dot. Example: cardID 12345678, code 4660 (hex 001234), type 0D gives 0D.78563412341200.
        /// A cardID shorter than eight characters throws.
        /// </summary>
        private string getTagId(string cardID, string cardCustom, string isDomCard, string cardTypeDom)
        {
            if (cardID == "" || cardID == "0") return "";

            string tagId = cardID;
            char[] originalCardArr = { tagId[6], tagId[7], tagId[4], tagId[5], tagId[2], tagId[3], tagId[0], tagId[1] };
            tagId = new string(originalCardArr);
            if (cardCustom != "" && cardCustom != "0")
            {
                int code = int.Parse(cardCustom);
                string codeHex = code.ToString("X6");
                char[] originalCodeArr = { codeHex[4], codeHex[5], codeHex[2], codeHex[3], codeHex[0], codeHex[1] };
                tagId += new string(originalCodeArr);
            }
            else
            {
                tagId += "000000";
            }
            tagId = cardTypeDom + "." + tagId;
            return tagId;
        }

        /// <summary>
        /// Any non-empty value other than 0 selects dom-header; empty or 0 selects uid-only.
        /// </summary>
        private string getAuthMode(string isDomCard)
        {
            return (isDomCard != "" && isDomCard != "0") ? "dom-header" : "uid-only";
        }

        /// <summary>
        /// Inverts getTagId and returns value|code|type. Types 09 and 0A carry only the card
        /// number; 0D, 0E and 47 also carry a code, pair-reversed back and converted from hex to
        /// decimal; any other type returns the part after the dot unchanged with code 0. Example:
        /// 0D.78563412341200 gives 12345678|4660|0D. An empty value yields an empty string, and
        /// text without a dot throws IndexOutOfRangeException.
        /// </summary>
        public string getCardData(string tagId)
        {
            string value_str = "";
            string code_str = "0";
            string result = "";

            string[] dataCustomArr = tagId.Split('.');
            if (dataCustomArr[0] == "09" || dataCustomArr[0] == "0A")
            {
                value_str = dataCustomArr[1].Substring(0, 8);
                char[] originalCardArr = { value_str[6], value_str[7], value_str[4], value_str[5], value_str[2], value_str[3], value_str[0], value_str[1] };
                value_str = new string(originalCardArr);
            }
            else if (dataCustomArr[0] == "0D" || dataCustomArr[0] == "0E" || dataCustomArr[0] == "47")
            {
                value_str = dataCustomArr[1].Substring(0, 8);
                char[] originalCardArr = { value_str[6], value_str[7], value_str[4], value_str[5], value_str[2], value_str[3], value_str[0], value_str[1] };
                value_str = new string(originalCardArr);

                // Everything after the first eight characters is the code, which needs at least
                // six characters.
                code_str = dataCustomArr[1].Substring(8);
                char[] originalCodeArr = { code_str[4], code_str[5], code_str[2], code_str[3], code_str[0], code_str[1] };
                code_str = new string(originalCodeArr);
                code_str = "" + int.Parse(code_str, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                value_str = dataCustomArr[1];
            }
            if (value_str != "")
            {
                result = value_str + "|" + code_str + "|" + dataCustomArr[0];
            }
            return result;
        }

        public string setName(NameValueCollection parameters)
        {
            string response = "";
            // name is sent as the tps-name field of the device's custom data.
            string deviceList = parameters["DID"];
            Dictionary<string, string> data = new Dictionary<string, string> {
                {"tps-name", parameters["name"]},
            };
            string objectStr = new JavaScriptSerializer().Serialize(data);

            try
            {
                string entryPoint = "device/" + deviceList + "/custom-data";
                parameters = new NameValueCollection();
                response = call(entryPoint, parameters, objectStr, "POST");
            }
            catch (Exception e)
            {
                return "ERROR : Cannot set name for " + deviceList + ": " + e.Message;
            }

            return response;
        }

        /// <summary>
        /// Posts {} to device/DID/command with an empty wakeup flag in the query and discards the
        /// reply; request errors are not caught here.
        /// </summary>
        public string wakeUp(string DID)
        {
            string entryPoint = "device/" + DID + "/command";
            NameValueCollection parameters = new NameValueCollection();
            parameters["wakeup"] = "";
            string objectStr = "{}";
            call(entryPoint, parameters, objectStr, "POST");
            return "";//no need to return anything because it doesn't display anything
        }

        /// <summary>
        /// Shared transport for every method above: encodes parameters into the query, sends the
        /// request over HTTPS to the api path on ip, and returns the whole response body as text.
        /// </summary>
        public string call(string entryPoint = "", NameValueCollection parameters = null, String objectPOST = "", String method = "GET")
        {
            NameValueCollection query = HttpUtility.ParseQueryString(String.Empty);
            // NameValueCollection.Add throws on a null collection, so every caller passes a
            // collection, empty when there is no query; the collection from ParseQueryString
            // URL-encodes names and values when ToString builds the query.
            query.Add(parameters);

            string queryString = query.ToString();
            // The ? is added only when the query is non-empty.
            string url = "https://" + ip + "/api/" + entryPoint + ((queryString != "" ) ? "?" + queryString : "");
            
            // URL and body are written to the console before the request, and the reply after it.
            Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + url);
            Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + objectPOST);

            WebRequest request = WebRequest.Create(url);
            // the box answers at its LAN address with its own certificate: taken for this call alone
            ((HttpWebRequest)request).ServerCertificateValidationCallback = (p1, p2, p3, p4) => true;
            // The credential is registered for Basic on the device's root URI; by default it is
            // sent in answer to the server's authentication challenge, not with the first request.
            CredentialCache credentialCache = new CredentialCache();
            credentialCache.Add(new Uri("https://" + ip + "/"), "Basic", new NetworkCredential(user, password));
            request.Credentials = credentialCache;

            // Only POST writes a body, as UTF-8 JSON with an explicit length; DELETE sends none,
            // and any other method text leaves the default GET.
            if (method == "POST")
            {
                request.Method = "POST";
                byte[] bytes = Encoding.UTF8.GetBytes(objectPOST);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }
            else if (method == "DELETE")
            {
                request.Method = "DELETE";
            }

            // GetResponse throws WebException on an error status or a failed connection; it
            // propagates to the caller, where some methods turn it into an ERROR string.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            Stream dataStream = response.GetResponseStream();
            StreamReader reader = new StreamReader(dataStream);
            string responseFromServer = reader.ReadToEnd();
            reader.Close();
            dataStream.Close();
            response.Close();

            Console.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + responseFromServer);

            return responseFromServer;
        }

        /// <summary>
        /// Posts parameters as a form-encoded body to the given absolute url, without the
        /// credentials or certificate callback that call uses, and returns the reply text; a null
        /// collection throws at Add.
        /// </summary>
        public string httpPost(string url = "", NameValueCollection parameters = null)
        {
            string response = "";
            NameValueCollection input = HttpUtility.ParseQueryString(string.Empty);
            input.Add(parameters);
            string postData = input.ToString();
            using (var wb = new WebClient())
            {

                wb.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                response = wb.UploadString(url, postData);
            }
            return response;
        }
    }
}
