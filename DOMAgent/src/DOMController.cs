/*
 * Exposes device operations for a DOM box behind a bridge as string-in, string-out commands: each
 * method reads a NameValueCollection, and the methods that reach the device build a fresh
 * DOMService from bridge_username, bridge_password and bridge_ip, call it, parse the JSON reply
 * with Newtonsoft and flatten it into strings delimited by "^^", "|", "*****" or "~~^~~". Failures
 * come back as returned strings starting with "ERROR", and for write commands an empty string
 * means success. FetchEvents is the main path: it downloads a device list from a remote API, and
 * for each device it pulls new events, formats them through getLogs, and posts them with MD5
 * checksums. It then posts the device state through saveState, which reuses GetState's output. The
 * shared DOMService field is overwritten by every such call, so the private helpers depend on
 * whatever service the preceding call created.
 */
using DOMAgent.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DOMAgent
{
    public class DOMController
    {
        /// <summary>
        /// Replaced on every call that talks to the bridge. saveState posts through it right after
        /// GetState has reset it from the same parameters.
        /// </summary>
        public DOMService DOMService;
        /// <summary>
        /// The parameters are ignored, so DOMService stays null until a command method creates one.
        /// </summary>
        public DOMController(NameValueCollection parameters)
        {
        }
        public string Initialise_BSSDK(NameValueCollection parameters) {
            return "";
        }

        /// <summary>
        /// Succeeds with "" only when the box info reply parses as a JSON object. A non-object
        /// reply gives the "Cannot connect" error naming DID. Construction or network exceptions
        /// fall to the outer catch, where ErrorMessage with 0 passes the text through unchanged.
        /// </summary>
        public string SearchDevice_ByIP2(NameValueCollection parameters) {
            try {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                string response = this.DOMService.getDomboxInfo(parameters);
                try
                {
                    // The parse is the connectivity check; a reply that is not a JSON object
                    // throws into the catch below.
                    var deviceInfo = JObject.Parse(response);
                    return "";
                }
                catch (Exception e)
                {
                    return "ERROR : Cannot connect to " + parameters["DID"] + ": " + e.Message;
                }
            }
            catch (Exception e) { return ErrorMessage(0, "ERROR SearchDevice_ByIP2 EXCEPTION: " + e.Message); }
        }

        public string SearchDevice_ByIP3(NameValueCollection parameters)
        {
            return "";
        }


        public string SearchDevice_ByIP2_Slave(NameValueCollection parameters)
        {
            return "";
        }

        public string SearchDevice_ByIP2_Master(NameValueCollection parameters)
        {
            return "";
        }

        public string searchSlave(NameValueCollection parameters)
        {
            return "";
        }

        public string initSlaveList(NameValueCollection parameters)
        {
            return "";
        }

        public string slaveIsConnected(NameValueCollection parameters)
        {
            return "";
        }
        public string Device_ReadFinger(NameValueCollection parameters)
        {
            return "ERROR: Not implemented for DOM";
        }

        /// <summary>
        /// Reports which blocks of ten tag positions hold at least one tag with a non-empty tag-id,
        /// as a ";"-joined list. Tags at array positions 0, 3 and 12 give "0;1". Construction and
        /// getTags sit outside the try, so their exceptions reach the caller.
        /// </summary>
        public string GetUserList(NameValueCollection parameters){

            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            // An empty limit is sent as "0". A missing key reads as null, which is not "", so it
            // is passed on as null.
            parameters["limit"] = (parameters["limit"] != "") ? parameters["limit"] : "0";
            string response = this.DOMService.getTags(parameters);
            string tags = "";
            long userIndex = 0;
            List<string> t = new List<String>();

            try
            {
                JArray tagsList = JArray.Parse(response);
                int crt = 0;
                foreach (JToken tag in tagsList.Children())
                {
                    IEnumerable<JProperty> props = tag.Children<JProperty>();

                    foreach (JProperty prop in props)
                    {
                        if (prop.Name == "tag-id" && (string)prop.Value != "")
                        {
                            // Integer division groups positions in tens: positions 0–9 give 0 and
                            // positions 10–19 give 1.
                            userIndex = crt / 10;
                            // The Contains check lists each block once, however many tags share
                            // it.
                            if (t.Contains(userIndex.ToString()))
                            {
                                continue;
                            }
                            t.Add(userIndex.ToString());
                        }
                    }
                    // Counts every tag, including those with an empty tag-id, so positions follow
                    // the array order returned by getTags.
                    crt++;
                }
                tags = String.Join(";", t.ToArray());
                return tags;

            }
            catch (Exception e)
            {
                return "ERROR : Cannot connect to " + parameters["DID"] + ": " + e.Message;
            }

           
        }
        /// <summary>
        /// Returns exactly what GetUserList returns, including its error strings.
        /// </summary>
        public string DeviceGetUserIds(NameValueCollection parameters)
        {
            string response = GetUserList(parameters);

            return response;
        }
        /// <summary>
        /// Takes the first entry of the last-event array, reads its access-event-data tag-id and
        /// returns that value after getCardData converts it.
        /// </summary>
        public string Device_ReadCard(NameValueCollection parameters)
        {
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                string response = this.DOMService.getLastEvent(parameters);
                string cardId = "Please place a card on the reader first!";

                try
                {
                    JArray cardInfo = JArray.Parse(response);
                    // An empty event array makes this index throw, which is reported as the
                    // JSON-format error below.
                    dynamic dcardInfo = cardInfo[0];
                    cardId = dcardInfo["access-event-data"]["tag-id"];
                    cardId = this.DOMService.getCardData(cardId);
                }
                catch (Exception e)
                {
                    return "ERROR : Response from DOM Box not in the correct format! JSON Expected: " + e.Message;
                }
                return cardId;
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_ReadCard EXCEPTION: " + e.Message);
            }

         
        }

        public string Device_ReadFace(NameValueCollection parameters)
        {
            return "ERROR: Not implemented for DOM";
        }

        public string Collect_All_AG(NameValueCollection parameters)
        {
            return "";
        }

        public string Collect_All_TS(NameValueCollection parameters)
        {
            return "";
        }

        /// <summary>
        /// Counts tags whose tag-id is non-empty and appends a second "*****" field fixed at 0.
        /// Three tags, one with an empty id, give "2*****0". A tag with no tag-id key throws on
        /// ToString and ends in the exception branch.
        /// </summary>
        public string Device_Count_Elements(NameValueCollection parameters) {
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                string result = this.DOMService.getTags(parameters);
                int count = 0;

                JArray tags = JArray.Parse(result);

                foreach (var itemTag in tags)
                {
                    if (itemTag["tag-id"].ToString() != "")
                    {
                        count++;
                    }
                }


                return count + "*****0";
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_Count_Elements EXCEPTION: " + e.Message);
            }

            

        }

        /// <summary>
        /// Deletes one tag chosen by user_id after checking it lies in 0..4999 and that getTag
        /// returns a JSON object. A non-numeric or missing user_id throws from int.Parse and is
        /// reported by the catch.
        /// </summary>
        public string User_Clear(NameValueCollection parameters) {

            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                parameters["userID"] = parameters["user_id"];

                string parameter = "";
                int index = -1;

                index = int.Parse(parameters["userID"]);

                if (index < 0 || index > 4999)
                {
                    return "ERROR : Cannot delete User with index in device " + parameters["userID"] + ": Index in device must be between 0 and 4999";
                }


                // getTag looks the tag up by tp-id, so the index is copied into that key first.
                parameters["tp-id"] = parameters["userID"];


                string userResponse = this.DOMService.getTag(parameters);  // GET USER BY ID
                // Used only as a guard: a reply that is not a JSON object throws here, and
                // deleteTag is never called.
                var user = JObject.Parse(userResponse);

                parameters["user_id"] = parameters["userID"];
                parameter += this.DOMService.deleteTag(parameters);  // DELETE USER BY ID

                // ToUpper makes the match case-insensitive. Any reply containing "error" is
                // returned whole, anything else becomes "".
                return parameter.ToUpper().IndexOf("ERROR") >= 0 ? parameter : "";
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR User_Clear EXCEPTION: " + e.Message);
            }
        }

        public string Users_Clear(NameValueCollection parameters) {
            return "";
        }
        public string Device_ClearAll_Logs(NameValueCollection parameters)
        {
            return "ERROR: Not implemented for DOM";
        }
        /// <summary>
        /// Sends the deviceslist value as DID to addTagPermission. A reply containing "error" in
        /// any case is returned; otherwise the result is "".
        /// </summary>
        public string AllDevices_AddTemplate(NameValueCollection parameters)
        {
            string refuzResponse = "";
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                parameters["DID"] = parameters["deviceslist"];
          
                refuzResponse = this.DOMService.addTagPermission(parameters);

                int errorCode = refuzResponse.ToUpper().IndexOf("ERROR");

                refuzResponse = errorCode >= 0 ? refuzResponse : "";

            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR AllDevices_AddTemplate EXCEPTION: " + e.Message);
            }
            return refuzResponse;
        }

        public string AllDevices_AddFaceTemplate(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        /// <summary>
        /// Copies deviceID into DID and adds one weekly schedule. Only a reply containing lowercase
        /// "error" is returned; otherwise the result is "".
        /// </summary>
        public string Device_Add_AG_TS(NameValueCollection parameters) {
            string refuzResponse = "";
            parameters["DID"] = parameters["deviceID"];

            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);

                refuzResponse = this.DOMService.addWeeklySchedule(parameters);

                int errorCode = refuzResponse.IndexOf("error");

                refuzResponse = errorCode >= 0 ? refuzResponse : "";

            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_Add_AG_TS EXCEPTION: " + e.Message);
            }
            return refuzResponse;
        }

        /// <summary>
        /// ts_details_DOM has the form "&lt;schedules&gt;*****&lt;operation&gt;". Schedules are
        /// separated by "##", and each one is "&lt;ts_id&gt;*&lt;details&gt;". For
        /// "1*a##2*b*****delete", existing schedules are deleted, then addWeeklySchedule runs with
        /// ts_id 1/"a" and then 2/"b".
        /// </summary>
        public string Device_Add_TS_DOM(NameValueCollection parameters) {

            string refuzResponse = "";
            string operation = "";

            // This split runs before the try, so a missing ts_details_DOM throws to the caller
            // instead of being returned as an error string.
            string[] dataList = parameters["ts_details_DOM"].Split(new string[]{"*****"}, StringSplitOptions.None);
            string ts_details_DOM = dataList[0];

            if (dataList.Length > 1)
            {
                operation = dataList[1];
            }

            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);


                if (operation == "delete")
                {
                    // The delete reply starts refuzResponse, so an error in it is caught by the
                    // final check too.
                    refuzResponse = this.DOMService.deleteTimeSchedules(parameters);
                }

                string[] ts_list = ts_details_DOM.Split(new string[] { "##" }, StringSplitOptions.None);

                foreach (string list in ts_list)
                {

                    // An entry without "*" has no details[1], so the index throws and the whole
                    // call reports an exception.
                    var details = list.Split('*');

                    parameters["ts_id"] = details[0];
                    parameters["tsDetails"] = details[1];

                    // Replies are concatenated. If any of them contains lowercase "error", the
                    // whole concatenation is returned.
                    refuzResponse += this.DOMService.addWeeklySchedule(parameters);

                }

                int errorCode = refuzResponse.IndexOf("error");
                refuzResponse = errorCode >= 0 ? refuzResponse : "";


            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_Add_AG_TS EXCEPTION: " + e.Message);
            }
            return refuzResponse;
        }

        public string Device_Add_AG_TS_WithIOSerial(NameValueCollection parameters)
        {
            return "";
        }

        /// <summary>
        /// Clears all tags through deleteTags. The match is case-sensitive on "ERROR", and any
        /// other reply becomes "".
        /// </summary>
        public string Device_Clear(NameValueCollection parameters) {
       
            string refuzResponse = "";
            
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);

                refuzResponse = this.DOMService.deleteTags(parameters);

                int errorCode = refuzResponse.IndexOf("ERROR");
                refuzResponse = errorCode >= 0 ? refuzResponse : "";


            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_Clear EXCEPTION: " + e.Message);
            }
            return refuzResponse;

        }

        /// <summary>
        /// Reads the box datetime and shifts it into "dd-MM-yyyy HH:mm:ss" local form. A reply
        /// without datetime ends in the "Cannot read the time" error.
        /// </summary>
        public string Device_ReadTime(NameValueCollection parameters) {

            string response = "";
            
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                response = this.DOMService.getDomboxInfo(parameters);
                string result = "";

                try
                {
                    dynamic deviceInfo = JObject.Parse(response);
                    if (deviceInfo.datetime == null)
                    {
                        result = "";
                    }
                    else
                    {
                        result = deviceInfo.datetime;

                    }
                }
                catch (Exception e)
                {
                    return "ERROR : Cannot read the time from " + parameters["DID"] + ": " + e.Message;
                }

                if (result != "") {
                   
                    DateTime time = DateTime.Parse(result);
                    TimeZone curTimeZone = TimeZone.CurrentTimeZone;

                    // The shift is 2 hours unless timezoneOffset parses as an integer number of
                    // seconds. The seconds are divided by 3600 with integer division, so 5400
                    // gives 1.
                    int hours = 2;
                    int offset = 0;
                    if (int.TryParse(parameters["timezoneOffset"], out offset)) {
                        hours = offset / 3600;
                    }

                    // The extra hour depends on whether the host's current time is in daylight
                    // saving, not on the device time. With offset "3600" during daylight saving,
                    // 10:00 becomes 12:00.
                    if (curTimeZone.IsDaylightSavingTime(DateTime.Now))
                    {

                        time = time.AddHours(hours + 1);
                    }
                    else {
                        time = time.AddHours(hours);
                    }

                    result = time.ToString("dd-MM-yyyy HH:mm:ss");

                    return result;
                }
                return "ERROR: Cannot read the time from "+parameters["DID"];
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_ReadTime EXCEPTION: " + e.Message);
            }

           
        }

        
        /// <summary>
        /// Succeeds with "" when the saveDatetime reply carries a datetime field. Otherwise it
        /// returns an error that includes the reply's errorreason, which is empty if that field is
        /// absent.
        /// </summary>
        public string Device_WriteTime(NameValueCollection parameters)
        {
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                string response = this.DOMService.saveDatetime(parameters);                

                dynamic jsonResponse = JObject.Parse(response);
                if (jsonResponse.datetime != null)
                {
                    return "";
                }
                else return "ERROR: Cannot write the time to " + parameters["DID"] + ": " + jsonResponse.errorreason;
            }
            catch (Exception e)
            {
                return "ERROR Device_ReadTime EXCEPTION on " + parameters["DID"]+": "+e.Message;
            }
        }

        public string Device_GetAll_AccessGroups(NameValueCollection parameters) {


            return "";
        }

        /// <summary>
        /// Produces "&lt;count&gt;|&lt;entry&gt;~~^~~&lt;entry&gt;…" for the week schedules whose
        /// activation is "per-day". Each entry is "&lt;n&gt;^^per-day-&lt;n+1&gt;^^&lt;days&gt;".
        /// Each day is a capitalised name followed by its timespans, when its day schedule is
        /// per-timespan.
        /// </summary>
        public string Device_GetAll_TimeSchedules(NameValueCollection parameters) {
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
                string result = this.DOMService.getDaySchedules(parameters);


                var list = JArray.Parse(result);
                int count = 0;
                // Day schedules are stored by their position in the reply. A 257th entry would
                // overflow this array and end in the exception branch.
                JObject[] dayScheduleList = new JObject[256];// -> is max no of day schedule = no of Indexes from ts-d
                foreach (JObject content in list.Children<JObject>())
                {
                    dayScheduleList[count++] = content;  // this is the list with day schedule with Index
                    
                    
                }

                int perDayCnt = 0;

                string weekSchedules = this.DOMService.getWeekSchedules(parameters);

                var list_week = JArray.Parse(weekSchedules);

                string all_ts = "";
                int numberOffTS = 0;
                
                foreach (JObject week in list_week.Children<JObject>())
                {
                    string ws = "";
                    string schedule = "";
                    if (week["activation"] != null && week["activation"].ToString() == "per-day")
                    {
                        // Post-increment numbers entries from 0. perDayCnt moves in step with it,
                        // so the label is always the number plus one: the first entry is
                        // "0^^per-day-1".
                        ws = numberOffTS++ + "^^per-day-" + (perDayCnt + 1);
                        perDayCnt++;
                        foreach (JProperty property in week.Properties())
                        {
                            Console.WriteLine(property.Name + " : " + property.Value);
                            // Every other property is taken as a day whose value is a position in
                            // dayScheduleList. A value past the stored count yields null, and the
                            // next line throws.
                            if (property.Name != "activation" && property.Name != "holiday-1" && property.Name != "holiday-2" && property.Name != "holiday-3")
                            {

                                // Capitalises only the first letter and pads with spaces, so "mon"
                                // becomes " Mon ".
                                schedule = schedule + " " + property.Name[0].ToString().ToUpper() + property.Name.Substring(1) + " ";
                                // each day of the week
                                JObject ds = dayScheduleList[int.Parse(property.Value.ToString())]; // the day schedule for each day

                                if (ds["activation"].ToString() == "per-timespan")
                                {

                                    schedule += "(";
                                    string s = "";
                                    foreach (JToken t in ds["timespans-on"])
                                    {

                                        // Each timespan is read as a two-element [start, end] pair
                                        // and rendered as "start-end", with ", " between pairs
                                        // inside the parentheses.
                                        schedule = schedule + s + t[0] + "-" + t[1];
                                        s = ", ";
                                    }

                                    schedule += ")";
                                }
                            }
                        }
                        ws = ws + "^^" + schedule;
                        all_ts = all_ts + (all_ts == "" ? "" : "~~^~~") + ws;
                    }


                }

                // The count counts only per-day schedules; other week schedules are skipped
                // entirely.
                return numberOffTS + "|" + all_ts;

            }
            catch (Exception e)
            {
                return "ERROR Device_GetAll_TimeSchedules EXCEPTION on " + parameters["DID"] + ": " + e.Message;
            }
        }

        public string Device_GetIndex(NameValueCollection parameters) {
            return "ERROR: Not implemented for DOM";

        }

        /// <summary>
        /// Returns the box events as "time^^tag-id^^what^^ - ^^reader" records joined by "|". The
        /// events request uses the fixed count and from values below plus the caller's DID.
        /// </summary>
        public string Device_ReadLogs(NameValueCollection parameters) {
            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            string ev = "";
            try
            {
                NameValueCollection eventsParams = new NameValueCollection();

                eventsParams["count"] = "-5000";
                eventsParams["from"] = "60000";
                eventsParams["DID"] = parameters["DID"];
                string response = this.DOMService.getEvents(eventsParams);

                JArray events = JArray.Parse(response);
                foreach (var e in events)
                {

                    // Applies the same shift as Device_ReadTime: timezoneOffset seconds divided by
                    // 3600, default 2, plus one hour when the host is in daylight saving.
                    DateTime time = DateTime.Parse(e["when"].ToString());
                    TimeZone curTimeZone = TimeZone.CurrentTimeZone;
                    int hours = 2;
                    int offset = 0;
                    if (int.TryParse(parameters["timezoneOffset"], out offset))
                    {
                        hours = offset / 3600;
                    }

                    if (curTimeZone.IsDaylightSavingTime(DateTime.Now))
                    {

                        time = time.AddHours(hours + 1);
                    }
                    else
                    {
                        time = time.AddHours(hours);
                    }
                    string eventString = time.ToString("dd-MM-yyyy HH:mm:ss");
                    // An event with no access-event-data throws on this index, and the whole call
                    // returns the error string.
                    eventString += "^^" + (e["access-event-data"]["tag-id"] != null ? e["access-event-data"]["tag-id"] : "");
                    eventString += "^^" + e["what"] + "";
                    eventString += "^^ - ";
                    eventString += "^^" + (e["access-event-data"]["reader"] != null ? e["access-event-data"]["reader"] : "");

                    // Each new record is put in front, so the output reverses the reply order:
                    // events A then B give "B|A".
                    ev = (ev != "" ? "|" : "") + ev;
                    ev = eventString + ev;

                   
                }
            }
            catch (Exception e)
            {
                return "ERROR : Device_ReadLogs: " + e.Message;
            }


            return ev;
        }

        /// <summary>
        /// Returns the number of entries in the getEvents reply for the caller's own parameters, as
        /// a string.
        /// </summary>
        public string Device_CountLogs(NameValueCollection parameters) {
            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);

            try
            {
                string response = this.DOMService.getEvents(parameters);

                JArray events = JArray.Parse(response);
                return ""+events.Count;

            }
            catch (Exception e)
            {
                return "ERROR : Device_CountLogs - Response from DOM Box not in the correct format: " + e.Message;
            }
          
        }

        /// <summary>
        /// Returns "ip^^subnetmask^^port^^tps-name" from the device record. A missing details or
        /// custom-data object throws and yields the format error.
        /// </summary>
        public string Device_GetIPInfo(NameValueCollection parameters) {

            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            string result = "";
            try
            {
                string response = this.DOMService.getDevice(parameters);

                JObject domboxInfo = JObject.Parse(response);
                result += domboxInfo["details"]["network-ip"];
                result += "^^" + domboxInfo["details"]["network-subnetmask"];
                result += "^^" + domboxInfo["details"]["network-port"];
                result += "^^" + domboxInfo["custom-data"]["tps-name"]; 
            }
            catch (Exception e)
            {
                return "ERROR : Response from DOM Box not in the correct format! JSON Expected: " + e.Message;
            }

            return result != "" ? result : "ERROR : Can not find any device!";
        }

        /// <summary>
        /// Same pattern as AllDevices_AddTemplate: a setName reply containing "error" in any case
        /// is returned; otherwise the result is "".
        /// </summary>
        public string Device_SetName(NameValueCollection parameters) {
            string refuzResponse = "";
            try
            {
                this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);

                refuzResponse = this.DOMService.setName(parameters);

                int errorCode = refuzResponse.ToUpper().IndexOf("ERROR");

                refuzResponse = errorCode >= 0 ? refuzResponse : "";

            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR Device_SetName EXCEPTION: " + e.Message);
            }
            return refuzResponse;
        }

        /// <summary>
        /// Lists the box's devices as "product^^ip^^id^^parent" records joined by "|". Devices
        /// whose parent-id is empty are given the box's own id as parent.
        /// </summary>
        public string SearchDevice_InLAN(NameValueCollection parameters) {

            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            string result = "";
            try
            {
                string response = this.DOMService.getDomboxInfo(parameters);

                dynamic DomboxInfo = JObject.Parse(response);
                string DomboxID = DomboxInfo.id;
                string response2 = this.DOMService.getDevices(parameters);

                JArray DomboxesInfo = JArray.Parse(response2);
                foreach (var item in DomboxesInfo)
                {
                    result += result != "" ? "|" : "";
                    result += item["product"];
                    // Devices without details get an empty ip field instead of failing.
                    result += "^^" + (item["details"] != null ? item["details"]["network-ip"] : "");
                    result += "^^" + item["id"];
                    result += "^^" + (item["parent-id"].ToString() == "" ? DomboxID : item["parent-id"]);
                }
            }
            catch (Exception e)
            {
                return "ERROR : SearchDevice_InLAN:" + e.Message;
            }
            
            return result!="" ? result : "ERROR : Can not find any device!";
        }

        /// <summary>
        /// Passes the wakeUp reply through unchanged; only exceptions are turned into error
        /// strings.
        /// </summary>
        public string WakeUp(NameValueCollection parameters) {
            string response = "";
            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            try
            {
                response = this.DOMService.wakeUp(parameters["DID"]);

            }
            catch (Exception e)
            {
                return "ERROR : WakeUp Exception:" + e.Message;
            }
            return response;
        }

        /// <summary>
        /// Returns "status*****battery-level*****operating-mode". saveState depends on this exact
        /// three-field layout.
        /// </summary>
        public string GetState(NameValueCollection parameters) {

            string getStateResult = "";
            this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);
            try
            {

                string response = this.DOMService.getDevice(parameters);

                JObject domboxInfo = JObject.Parse(response);
                getStateResult += domboxInfo["state"]["status"] + "*****";
                getStateResult += domboxInfo["state"]["battery-level"] + "*****";
                getStateResult += domboxInfo["operating-mode"];

            }
            catch (Exception e)
            {
                return "ERROR : GetState Exception:" + e.Message;
            }


            return getStateResult;
        }

        public string CloseInternalUDP(NameValueCollection parameters) {
            return "ERROR: Not implemented for DOM";
        }

        public string Device_OpenDoor(NameValueCollection parameters) {
            return "ERROR: Not implemented for DOM";
        }

        public string GetAuthConfigOperators(NameValueCollection parameters) { return ""; }
        public string ApbClear(NameValueCollection parameters){
            return "";
        }
        public string ApbSetApbTimed(NameValueCollection parameters) { return ""; }
        public string DeviceGetAllAccessGroup(NameValueCollection parameters) { return ""; }
        public string GetIpConfigExt(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        public string SetIpConfigExt(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        public string SetCardConfig(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        public string WriteSmartCard(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        public string eraseCard(NameValueCollection parameters) { return "ERROR: Not implemented for DOM"; }
        public string Device_IsConnected(NameValueCollection parameters) { return ""; }
        public string Device_Disconnect(NameValueCollection parameters) { return ""; }
        public string getVersion(NameValueCollection parameters) { return ""; }
        public string getSDKVersion(NameValueCollection parameters) { return ""; }
        public string Sleep2(NameValueCollection parameters) { return ""; }

        /// <summary>
        /// With result 0 the details are returned unchanged. Otherwise they get an "ERROR [n]: "
        /// prefix. Every call in this class passes 0.
        /// </summary>
        private string ErrorMessage(int result, string details)
        {
            return (result == 0 ? "" : "ERROR ["+ result + "]: ")+ details;
        }


        /// <summary>
        /// Fetches new events for every device of a location and posts them upstream. The request
        /// URL is built from MD5 hashes of location_id and of "company_name:scd_code". The reply
        /// has the form "&lt;users JSON&gt;&lt;||&gt;&lt;device records&gt;", with records
        /// separated by "||" and fields by "^^". Any exception, for any device, aborts the loop and
        /// returns only the error string.
        /// </summary>
        public string FetchEvents(NameValueCollection parameters) {

            string refuzResponse = "";
            string count = "100";
            try
            {
                string url = parameters["api_url"];

                string locationId = parameters["location_id"];
                string companyName = parameters["company_name"];
                string scd_code = parameters["scd_code"];

                string hashedLocation = MD5(locationId);
                

                string hashedCompanyName = MD5(companyName + ":"+ scd_code);

                string eventParametersRequest = url + "getDevicesForLocationDom/" + hashedLocation + "/" + hashedCompanyName;

                string responseAPI = "";
                // Sets TLS 1.2 on ServicePointManager, which is process-wide, so it also applies
                // to later requests made elsewhere in the process.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                Console.WriteLine(eventParametersRequest);
                using (var client = new System.Net.WebClient())
                {
                    responseAPI = client.DownloadString(eventParametersRequest);
                }

                string[] responseParts = responseAPI.Split(new string[] { "<||>" }, StringSplitOptions.None);

                // Maps tag-id to user id. getLogs uses it to put a user number on each event.
                JObject userParameters = JObject.Parse(responseParts[0]);
                string devicesParametersRequest = responseParts[1];
                string[] eventParametersList = devicesParametersRequest.Split(new string[] { "||" }, StringSplitOptions.None);

                foreach (string eventParameters in eventParametersList)
                {
                    string[] eventParameter = eventParameters.Split(new string[] { "^^" }, StringSplitOptions.None);
                    // Field 0 of each record is not read. Fields 1–7 are ip, username, password,
                    // stored sequence, stored event id, DID and timezone offset.
                    parameters["bridge_ip"] = eventParameter[1];
                    parameters["bridge_username"] = eventParameter[2];
                    parameters["bridge_password"] = eventParameter[3];
                    parameters["last_event_sequence"] = eventParameter[4];
                    parameters["last_event_id"] = eventParameter[5];
                    parameters["DID"] = eventParameter[6];
                    // getLogs reads timezone_offset; Device_ReadTime and Device_ReadLogs read
                    // timezoneOffset instead.
                    parameters["timezone_offset"] = eventParameter[7];
                    this.DOMService = new DOMService(parameters["bridge_username"], parameters["bridge_password"], parameters["bridge_ip"]);

                    // With empty sequence, from and count, getEvents is asked for a default batch.
                    // That batch only serves to learn the newest sequence.
                    parameters["sequence"] = "";
                    parameters["from"] = "";
                    parameters["count"] = "";

                    string newestSequence = "";
                    JArray respEventsFromLastCall = JArray.Parse(this.DOMService.getEvents(parameters));
                    foreach (JToken m in respEventsFromLastCall.Children())
                    {
                        // The loop leaves the sequence of the last element. An empty reply leaves
                        // "", which disables the sequence walk below.
                        newestSequence = m["sequence"].ToString();
                    }

                    parameters["sequence"] = parameters["last_event_sequence"];
                    // Resumes right after the stored event id in the stored sequence, up to count
                    // events. A non-numeric last_event_id throws here and ends the whole fetch.
                    parameters["from"] = (int.Parse(parameters["last_event_id"]) + 1).ToString();
                    parameters["count"] = count;

                    JArray respEventsFromLastCall2 = JArray.Parse(this.DOMService.getEvents(parameters));

                    if (respEventsFromLastCall2.Count() == 0)
                    {
                        if (newestSequence != "" && newestSequence != parameters["last_event_sequence"])
                        {

                            // When the stored sequence has nothing new, later sequences are tried
                            // from event 1 until one returns events. With stored 4 and newest 6,
                            // it tries 5 and then 6.
                            for (int u = int.Parse(parameters["last_event_sequence"]) + 1; u <= int.Parse(newestSequence); u++)
                            {

                                parameters["sequence"] = u.ToString();
                                parameters["from"] = "1";
                                parameters["count"] = count;
                                respEventsFromLastCall2 = JArray.Parse(this.DOMService.getEvents(parameters));
                                if (respEventsFromLastCall2.Count() > 0)
                                {
                                    break;
                                }
                            }
                        }

                    }

                    if (respEventsFromLastCall2.Count() > 0)
                    {
                        string logs = "";
                        string lastEventSequence = "";
                        string lastEventId = "";
                        string getLogsResult;
                        logs = getLogs(respEventsFromLastCall2, parameters, userParameters, out lastEventSequence, out lastEventId, out getLogsResult);

                        // The MD5 of the posted logs goes in extra_p with the request.
                        string encryptedLastEvents = MD5(logs);

                        // Save the events on the server
                        url = parameters["api_url"] + "savelogs.php?location_id=" + hashedLocation + "&extra_p=" + encryptedLastEvents + "&p=" + hashedCompanyName + "&v_exe=&v=";
                        // The device field is "DID^^ip^^DID^^80^^0".
                        var serialNumberRequest = parameters["DID"] + "^^" + parameters["bridge_ip"] + "^^" + parameters["DID"] + "^^80^^0";
                        NameValueCollection deviceNV = new NameValueCollection();
                        deviceNV["logs"] = logs;
                        deviceNV["device"] = serialNumberRequest;
                        this.DOMService.httpPost(url, deviceNV);


                        // Save the last event information on the server
                        encryptedLastEvents = MD5(lastEventSequence + lastEventId);

                        url = parameters["api_url"] + "savelasteventsinfodom.php?location_id=" + hashedLocation + "&serial_number=" + MD5(parameters["DID"]) + "&extra_p=" + encryptedLastEvents + "&p=" + hashedCompanyName + "&v_exe=&v=";
                        NameValueCollection lastEventsNV = new NameValueCollection();
                        lastEventsNV["last_event_sequence"] = lastEventSequence;
                        lastEventsNV["last_event_id"] = lastEventId;

                        this.DOMService.httpPost(url, lastEventsNV);
                        refuzResponse += "\n\r" + getLogsResult;
                    }
                    else
                    {
                        refuzResponse += "\n\rFor device - " + parameters["DID"] + " there are NO EVENTS.";
                    }

                    // Runs for each device, whether or not events were found.
                    saveState(parameters);
                }
            }
            catch (Exception e)
            {
                return "ERROR : FetchEvents:" + e.Message;
            }
            return refuzResponse;
        }

        /// <summary>
        /// Posts the current device state. GetState runs first, which also replaces DOMService from
        /// the same parameters. Its result is returned unposted when it does not split into at
        /// least three "*****" fields, as with an error string.
        /// </summary>
        private string saveState(NameValueCollection parameters)
        {
            string getState_result = GetState(parameters);
            string[] data = getState_result.Split(new string[] { "*****" }, StringSplitOptions.None);
            if (data.Length < 3) return getState_result;


            string hashedState;

            // The checksum covers the whole GetState string, separators included.
            hashedState = MD5(getState_result);
            string url = parameters["api_url"];
            string DID = parameters["DID"];
            string locationId = parameters["location_id"];
            string companyName = parameters["company_name"];
            string scd_code = parameters["scd_code"];

            string hashedLocation = MD5(locationId);
            string hashedCompanyName = MD5(companyName + ":" + scd_code);


            // Save the device state on the server
            url = url + "savestatedom.php?location_id=" + hashedLocation + "&serial_number=" + MD5(DID) + "&extra_p=" + hashedState + "&p=" + hashedCompanyName + "&v_exe=&v=";
            NameValueCollection deviceNV = new NameValueCollection();
            deviceNV["status"] = data[0];
            deviceNV["battery_level"] = data[1];
            deviceNV["operating_mode"] = data[2];
            var response = this.DOMService.httpPost(url, deviceNV);
            return response;
        }

        /// <summary>
        /// Turns the events into "time^^userId^^text^^^^local^^^^^^sequence^^id" records joined by
        /// "|" in reply order, and builds a summary line through getLogsResult. Time uses the same
        /// shift rule as Device_ReadTime, with timezone_offset.
        /// </summary>
        private string getLogs(JArray events, NameValueCollection parameters, JObject users, out string lastEventSequence, out string lastEventId, out string getLogsResult)
        {
            string totalEvents = "";
            int numberOfEvents = 0;
            string last_event_time = "";
            lastEventSequence = "";
            lastEventId = "";
            foreach (JToken evt in events.Children())
            {

                string eventCode = "";

                DateTime time = DateTime.Parse(evt["when"].ToString());
                TimeZone curTimeZone = TimeZone.CurrentTimeZone;
                int hours = 2;
                int offset = 0;
                if (int.TryParse(parameters["timezone_offset"], out offset))
                {
                    hours = offset / 3600;
                }

                if (curTimeZone.IsDaylightSavingTime(DateTime.Now))
                {

                    time = time.AddHours(hours + 1);
                }
                else
                {
                    time = time.AddHours(hours);
                }
                // Set before the code filter, so the summary time can come from an event that is
                // skipped below.
                last_event_time = time.ToString("yyyy-MM-dd HH:mm:ss");

                // The sequence and id are taken from every event, skipped ones included. The
                // position stored upstream therefore moves past trailing events with unmapped
                // codes.
                lastEventSequence = evt["sequence"].ToString();
                lastEventId = evt["id"].ToString();

                // Only these four codes are kept. Any other code is skipped and left out of
                // numberOfEvents.
                if (evt["code"].ToString() == "32768")
                {
                    eventCode = "Verify Success";
                }
                else if (evt["code"].ToString() == "33024")
                {
                    eventCode = "Verify Fail";
                }
                else if (evt["code"].ToString() == "33028")
                {
                    eventCode = "Verify Not Granted";
                }

                else if (evt["code"].ToString() == "33030")
                {
                    eventCode = "Expired User";
                }
                else
                {
                    continue;
                }
                // A tag-id that is not in users gives 0. A listed one is parsed as an integer and
                // then multiplied by 10, so a tag mapped to "3" is reported as 30.
                int currentUserId = users[evt["access-event-data"]["tag-id"].ToString()] != null ? int.Parse(users[evt["access-event-data"]["tag-id"].ToString()].ToString()) : 0;
                currentUserId = currentUserId * 10;
                totalEvents = (totalEvents != "" ? totalEvents + "|" : "") + last_event_time + "^^" + currentUserId + "^^" + eventCode + "^^^^local^^^^^^" + evt["sequence"] + "^^" + evt["id"];

                numberOfEvents++;
            }
            getLogsResult = "For device - " + parameters["DID"] + " were sent " + numberOfEvents + " events, last event time : " + last_event_time;

            return totalEvents;
        }

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the UTF-8 bytes. A null input throws from
        /// GetBytes, which FetchEvents' catch turns into its error string.
        /// </summary>
        private string MD5(string input) {
            System.Security.Cryptography.MD5CryptoServiceProvider x = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bs = System.Text.Encoding.UTF8.GetBytes(input);
            bs = x.ComputeHash(bs);
            System.Text.StringBuilder s = new System.Text.StringBuilder();

            foreach (byte b in bs)
            {
                s.Append(b.ToString("x2").ToLower());
            }


            return s.ToString();
        }
    }
}
