/*
 * Exercises the agent's DOMController actions end to end. Each test gets a fresh Stubs: a new
 * agent, a dombox.py device server seeded from stubs/dombox.json, and a webserver.py. It then
 * posts form requests and compares the answers with the seeded device data. xUnit builds a new
 * instance for each test and calls Dispose afterwards, which kills the python processes, so no
 * test sees another's changes.
 */
using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DOMAgent.Tests
{
    public class DOMBoxTests : IDisposable
    {
        Stubs stubs = new Stubs();

        public void Dispose()
        {
            stubs.Dispose();
        }

        /// <summary>
        /// Builds the form body the agent expects. The bridge details point at the dombox.py port
        /// with user admin and the given password, which must equal the secret that Stubs hands to
        /// dombox.py for the call to be accepted. callData is appended raw, so it must start with
        /// &amp; and already be URL-encoded. Only the JSON data member is returned, as a string.
        /// </summary>
        string act(string action, string callData = "", string password = "secret")
        {
            string answer = Helpers.post(stubs.agent, "_controller=DOMController&_action=" + action + "&_bridgeDetails[ip]=127.0.0.1:" + stubs.boxPort
                + "&_bridgeDetails[username]=admin&_bridgeDetails[password]=" + password + callData);
            return JObject.Parse(answer)["data"].ToString();
        }

        [Fact]
        public void Devices()
        {
            Assert.Equal("", act("SearchDevice_ByIP2"));
            Assert.Equal("dombox^^127.0.0.1^^DB000001^^DB000001|guardian^^^^L0000001^^DB000001|guardian^^^^L0000002^^DB000001", act("SearchDevice_InLAN"));
            Assert.Equal("^^^^0^^Front door", act("Device_GetIPInfo", "&_callData[DID]=L0000001"));
            // The name is sent as percent-encoded UTF-8 and the next read must return it decoded,
            // so non-ASCII text has to survive both the form decoding and the round trip to the
            // device.
            Assert.Equal("", act("Device_SetName", "&_callData[DID]=L0000001&_callData[name]=T%C3%BCr S%C3%BCd"));
            Assert.Equal("^^^^0^^Tür Süd", act("Device_GetIPInfo", "&_callData[DID]=L0000001"));
            Assert.Equal("online*****42*****office", act("GetState", "&_callData[DID]=L0000002"));
            Assert.Equal("", act("WakeUp", "&_callData[DID]=L0000002"));
        }

        [Fact]
        public void ClockIsWrittenAndRead()
        {
            Assert.Equal("", act("Device_WriteTime", "&_callData[DID]=L0000001&_callData[theTime]=2026-01-02 03:04:00"));
            // Reading adds timezoneOffset seconds to the device clock: 03:04 written plus 3600
            // reads as 04:04, and plus 0 reads as 03:04. Only the prefix is compared because the
            // seconds keep running between the write and the read.
            Assert.StartsWith("02-01-2026 04:04:", act("Device_ReadTime", "&_callData[DID]=L0000001&_callData[timezoneOffset]=3600"));
            Assert.StartsWith("02-01-2026 03:04:", act("Device_ReadTime", "&_callData[DID]=L0000001&_callData[timezoneOffset]=0"));
        }

        [Fact]
        public void CardsAndUsers()
        {
            string card = "&_callData[deviceslist]=L0000001&_callData[userID]=30&_callData[cardID]=AABBCCDD&_callData[cardCustom]=0***0***09"
                + "&_callData[sd]=2026-01-01&_callData[ed]=2027-01-01&_callData[accessGroup]=2";
            // Adding a card for user 30 grows the list from two entries to three. Clearing user 30
            // brings it back to two, and Device_Clear sets the first count to zero.
            Assert.Equal("", act("AllDevices_AddTemplate", card));
            Assert.Equal("1;2;3", act("GetUserList", "&_callData[DID]=L0000001"));
            Assert.Equal("3*****0", act("Device_Count_Elements", "&_callData[DID]=L0000001"));
            Assert.Equal("", act("User_Clear", "&_callData[DID]=L0000001&_callData[user_id]=30"));
            Assert.Equal("1;2", act("DeviceGetUserIds", "&_callData[DID]=L0000001"));
            Assert.Equal("", act("Device_Clear", "&_callData[DID]=L0000001"));
            Assert.Equal("0*****0", act("Device_Count_Elements", "&_callData[DID]=L0000001"));
        }

        [Fact]
        public void ReadCardFromTheNewestEvent()
        {
            Assert.Equal("87654321|0|09", act("Device_ReadCard", "&_callData[DID]=L0000001"));
        }

        [Fact]
        public void Schedules()
        {
            // The listing pads the written hours to two digits and shows 23:59 as 24:00. Schedules
            // are separated by ~~^~~ and counted in the leading number before the bar.
            Assert.Equal("", act("Device_Add_TS_DOM", "&_callData[DID]=L0000001&_callData[ts_details_DOM]=5*1^8:0-12:30,13:0-23:59^3|6^9:0-10:0^4"));
            Assert.Equal("2|0^^per-day-1^^ Mon (08:00-12:00, 13:00-17:00) Tue (08:00-12:00, 13:00-17:00) Wed (08:00-12:00, 13:00-17:00)"
                + " Thu (08:00-12:00, 13:00-17:00) Fri (08:00-12:00, 13:00-17:00)~~^~~1^^per-day-2^^ Mon (08:00-12:30, 13:00-24:00) Sat (09:00-10:00)",
                act("Device_GetAll_TimeSchedules", "&_callData[DID]=L0000001"));
            // A definition ending in *****delete replaces what was there: the listing drops from
            // two schedules to one that holds only the new Tuesday range.
            Assert.Equal("", act("Device_Add_TS_DOM", "&_callData[DID]=L0000001&_callData[ts_details_DOM]=7*2^7:0-8:0^8*****delete"));
            Assert.Equal("1|0^^per-day-1^^ Tue (07:00-08:00)", act("Device_GetAll_TimeSchedules", "&_callData[DID]=L0000001"));
        }

        [Fact]
        public void Logs()
        {
            Assert.Equal("03-12-2026 12:31:00^^09.21436587000000^^access-granted^^ - ^^control-unit|"
                + "03-12-2026 12:30:00^^09.21436587000000^^access-not-granted^^ - ^^control-unit", act("Device_ReadLogs", "&_callData[DID]=L0000002"));
            Assert.Equal("2", act("Device_CountLogs", "&_callData[DID]=L0000002&_callData[sequence]=1&_callData[from]=1&_callData[count]=100"));
        }

        [Fact]
        public void Refusals()
        {
            // A wrong bridge password makes the device answer 401. The agent still replies with a
            // normal JSON envelope and carries the error text in data.
            Assert.Equal("ERROR : GetState Exception:The remote server returned an error: (401) Unauthorized.", act("GetState", "&_callData[DID]=L0000002", "wrong"));
            Assert.StartsWith("ERROR User_Clear EXCEPTION: Value cannot be null.", act("User_Clear", "&_callData[DID]=L0000001"));
            // An unknown DID is refused with an unknown-device message both for user changes and
            // for renaming.
            Assert.Contains("unknown device", act("User_Clear", "&_callData[DID]=L0000009&_callData[user_id]=30"));
            Assert.Contains("unknown device", act("Device_SetName", "&_callData[DID]=L0000009&_callData[name]=Gate"));
            Assert.StartsWith("ERROR : Cannot delete User", act("AllDevices_AddTemplate", "&_callData[deviceslist]=L0000001&_callData[userID]=5000"
                + "&_callData[cardID]=AABBCCDD&_callData[cardCustom]=0***0***09&_callData[sd]=2026-01-01&_callData[ed]=2027-01-01&_callData[accessGroup]=2"));
            // The refusal for a schedule number above 24 comes back as JSON text nested inside the
            // data string.
            Assert.Equal("{\"success\":false,\"error-reason\":\"TS id should be max 24\"}",
                act("Device_Add_AG_TS", "&_callData[deviceID]=L0000001&_callData[ts_id]=30&_callData[tsDetails]=1^8:0-12:30^3"));
        }
    }
}
