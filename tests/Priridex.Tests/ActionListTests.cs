/*
 * Tests the client's parsing of action lists. Parse points the schema setting at the local
 * updateXML.xsd, empties the shared ActionList.myList and feeds a body wrapped in ACTION_LIST to
 * XMLReaderManager.ReadActionList. Parsed then reads the list's private myActions field by
 * reflection to see which actions were built. One test checks that each action kind becomes its
 * typed action with every field, and that such a list leaves the login state LOGIN_VALID. The
 * other checks the EXPIRED_LOGIN and INVALID_LOGIN markers, and that lists outside the schema,
 * lists that are not well-formed and lists with a DOCTYPE that declares entities make
 * ReadActionList return false.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Priridex.Actions;
using Priridex.Settings;
using Xunit;

namespace Priridex.Tests
{
    public class ActionListTests
    {
        public static List<Action> Parsed()
        {
            // The lookup depends on the private field being named myActions. If the field is
            // renamed, GetField gives null and every test that calls Parsed fails.
            FieldInfo field = typeof(ActionList).GetField("myActions", BindingFlags.NonPublic | BindingFlags.Instance);
            return (List<Action>)field.GetValue(ActionList.myList);
        }

        public static bool Parse(string body, ref Program.LoginSetting login)
        {
            SettingsManager.Settings.SetProperty(ConfigProperties.ActionListSchemaURI, Path.Combine(TestSupport.AppFolder, "updateXML.xsd"));
            // myList is static and shared across tests. Clearing it first means that Parsed sees
            // only the actions from this body.
            ActionList.myList.Clear();
            return XMLReaderManager.Instance.ReadActionList("<?xml version=\"1.0\"?><ACTION_LIST>" + body + "</ACTION_LIST>", ref login);
        }

        [Fact]
        public void EachActionIsReadWithItsFields()
        {
            TestSupport.FreshSettings();
            var login = Program.LoginSetting.LOGIN_UNKNOWN;
            Assert.True(Parse(
                "<FILE_DOWNLOAD><ACCESS_URL>http://h/f</ACCESS_URL><RESPONSE_URL>http://h/r1</RESPONSE_URL><FILE>a.smi</FILE>"
                + "<LOCATION>/tmp/x</LOCATION><SIZE>12</SIZE><MD5>AB</MD5><DATA_CONVERSION>utf8_to_ansi</DATA_CONVERSION></FILE_DOWNLOAD>"
                + "<MEDIA_DOWNLOAD><ACCESS_URL>http://h/m</ACCESS_URL><FILE>m.opt</FILE><ENCRYPTION_DATA>FEDCBA9876543210</ENCRYPTION_DATA></MEDIA_DOWNLOAD>"
                + "<UPDATE_DOWNLOAD><ACCESS_URL>http://h/u</ACCESS_URL><FILE>u.msi</FILE><ACTION_TIME>03:30</ACTION_TIME></UPDATE_DOWNLOAD>"
                + "<FILE_DELETE><RESPONSE_URL>http://h/r4</RESPONSE_URL><FILE>old.jpg</FILE><LOCATION>/tmp/y</LOCATION></FILE_DELETE>"
                + "<SET_CONFIGURATION><RESPONSE_URL>http://h/r5</RESPONSE_URL><KEY>Settings</KEY><VALUE>MinRequestPeriod</VALUE><DATA>3</DATA></SET_CONFIGURATION>",
                ref login));
            Assert.Equal(Program.LoginSetting.LOGIN_VALID, login);

            List<Action> actions = Parsed();
            Assert.Equal(new[] { ActionList.ACTIONTYPE.FILE_DOWNLOAD, ActionList.ACTIONTYPE.MEDIA_DOWNLOAD, ActionList.ACTIONTYPE.UPDATE_DOWNLOAD,
                ActionList.ACTIONTYPE.FILE_DELETE, ActionList.ACTIONTYPE.SYSTEM_CONFIG }, actions.Select(a => a.Type).ToArray());
            var download = (ActionDownload)actions[0];
            // Assert.Equal compares the object arrays element by element. The boxed 12 is an int,
            // so this also checks that SIZE, which arrives as the text "12", is stored as an int
            // and not as a string or a long.
            Assert.Equal(new object[] { "http://h/f", "http://h/r1", "a.smi", "/tmp/x", 12, "AB", "utf8_to_ansi" },
                new object[] { download.AccessUrl, download.ResponseUrl, download.Filename, download.FilePath, download.Size, download.MD5Checksum, download.Conversion });
            Assert.Equal("FEDCBA9876543210", ((ActionMedia)actions[1]).Encryption);
            Assert.Equal("03:30", ((ActionUpdate)actions[2]).ActionTime);
            Assert.Equal(new[] { "http://h/r4", "old.jpg", "/tmp/y" }, new[] { actions[3].ResponseUrl, ((ActionDelete)actions[3]).Filename, ((ActionDelete)actions[3]).FilePath });
            var config = (ActionSetConfig)actions[4];
            Assert.Equal(new[] { "http://h/r5", "Settings", "MinRequestPeriod", "3" }, new[] { config.ResponseUrl, config.KeyName, config.ValueName, config.ValueData });
            // Empties the static list again so that later tests start without these five actions.
            ActionList.myList.Clear();
        }

        [Fact]
        public void LoginStateIsReadAndADocumentOutsideTheSchemaIsRefused()
        {
            TestSupport.FreshSettings();
            var login = Program.LoginSetting.LOGIN_UNKNOWN;
            // login is passed by ref, so each call overwrites the state left by the previous call.
            Assert.True(Parse("<EXPIRED_LOGIN/>", ref login));
            Assert.Equal(Program.LoginSetting.LOGIN_EXPIRED, login);
            Assert.True(Parse("<INVALID_LOGIN/>", ref login));
            Assert.Equal(Program.LoginSetting.LOGIN_INVALID, login);

            // Three refused bodies: one has a COLOUR element, one has a SIZE of "big", and in one
            // the FILE_DOWNLOAD is never closed, so the wrapped document is not well-formed XML.
            Assert.False(Parse("<FILE_DOWNLOAD><COLOUR>red</COLOUR></FILE_DOWNLOAD>", ref login));
            Assert.False(Parse("<FILE_DOWNLOAD><SIZE>big</SIZE></FILE_DOWNLOAD>", ref login));
            Assert.False(Parse("<FILE_DOWNLOAD><FILE>x</FILE>", ref login));
            // a list that declares its own entities is refused
            Assert.False(XMLReaderManager.Instance.ReadActionList("<?xml version=\"1.0\"?><!DOCTYPE ACTION_LIST [<!ENTITY f \"old.jpg\">]>"
                + "<ACTION_LIST><FILE_DELETE><FILE>&f;</FILE><LOCATION>/tmp</LOCATION></FILE_DELETE></ACTION_LIST>", ref login));
        }
    }
}
