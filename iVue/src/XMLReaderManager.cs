/*
 * Turns a server-sent action-list XML into Action objects appended to the static
 * ActionList.myList, validating it against a schema read from a configured URI and reporting the
 * login state through a ref parameter. ReadActionList works as a small state machine over the
 * reader's nodes: an action start tag creates the action and puts its tag name in nextName; a
 * recognized child tag moves that name to curName and sets nextName to the field; the next text
 * node fills the field and restores nextName; and the action's end tag appends the action and
 * clears both names. ValidationEvent clears the static validationFlag, which each call resets
 * first; once it is false, parsing stops with a false result. ReadXmlFile separately loads a file
 * and returns it as re-serialized XML text, or empty on any problem.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using Priridex.Logging;
using System.Xml.Schema;
using System.Windows.Forms;

using Priridex.Actions;
using Priridex.Settings;

namespace Priridex
{
    public class XMLReaderManager
    {
        /// <summary>
        /// Created when the type is initialized and exposed through Instance; the parser keeps its
        /// reader in an instance field of this object.
        /// </summary>
        private static XMLReaderManager instance = new XMLReaderManager();

        /// <summary>
        /// Action tags and KEY, VALUE and DATA are matched case-insensitively, but the other field
        /// tags and every end tag are compared after ToUpper against these constants, so they must
        /// stay upper case.
        /// </summary>
        private const string ACTIONLIST = "ACTION_LIST";
        private const string FILEDOWNLOAD = "FILE_DOWNLOAD";
        private const string MEDIADOWNLOAD = "MEDIA_DOWNLOAD";
        private const string UPDATEDOWNLOAD = "UPDATE_DOWNLOAD";
        private const string FILEDELETE = "FILE_DELETE";
        private const string SETCONFIG = "SET_CONFIGURATION";
        private const string EXPIREDLOGIN = "EXPIRED_LOGIN";
        private const string INVALIDLOGIN = "INVALID_LOGIN";
        private const string ACCESSURL = "ACCESS_URL";
        private const string RESPONSEURL = "RESPONSE_URL";
        private const string FILENAME = "FILE";
        private const string LOCATION = "LOCATION";
        private const string ACTIONTIME = "ACTION_TIME";
        private const string MD5 = "MD5";
        private const string ENCRYPTION = "ENCRYPTION_DATA";
        private const string SIZE = "SIZE";
        private const string KEY = "KEY";
        private const string VALUE = "VALUE";
        private const string DATA = "DATA";
        private const string CONVERSION = "DATA_CONVERSION";
        

        /// <summary>
        /// Replaced on each ReadActionList call and closed when parsing finishes normally or stops
        /// on a validation error.
        /// </summary>
        XmlReader xmlValidator;
        /// <summary>
        /// Static, so it is shared and outlives each call; ReadActionList resets it before parsing
        /// and ValidationEvent clears it.
        /// </summary>
        static bool validationFlag = true;

        public static XMLReaderManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns an empty string for a missing file, a zero-length file, or XML that fails to
        /// load; otherwise the document is parsed and saved back to text, so the result is the
        /// re-serialized form rather than the original bytes.
        /// </summary>
        public static string ReadXmlFile(string path)
        {
 	        string xml = string.Empty;

            if (!File.Exists(path)) return string.Empty;
            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Length == 0) return string.Empty;

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(path);
            }
            catch (Exception ex)
            {
                LogManager.Log(LoggingLevel.LOG_INFO, "Error loading XML: " + ex.Message);
                doc = null;
            }

            if (doc != null)
            {
                using (StringWriter sw = new StringWriter())
                {
                    doc.Save(sw);
                    xml = sw.ToString();
                }
            }
            return xml;
        }

        public bool ReadActionList(string xml, ref Program.LoginSetting login)
        {
            bool returnTypeFlag = false;
            string errorInfo = "Unable to parse action list";
            // Reset here because an earlier call may have left the shared flag false.
            validationFlag = true;

            // Assumed valid unless an EXPIRED_LOGIN or INVALID_LOGIN element is met, which
            // overwrites it before the loop stops.
            login = Program.LoginSetting.LOGIN_VALID;
            try
            {
                XmlReaderSettings readerSetting = new XmlReaderSettings();

                XmlSchema xmlSchema;
                // closed after reading, so the schema download does not keep its connection
                using (XmlTextReader schemaReader = new XmlTextReader(SettingsManager.Settings.GetString(ConfigProperties.ActionListSchemaURI)))
                {
                    // Problems in the schema itself go to ValidationCallBack, which only writes to
                    // the console, so they do not clear validationFlag.
                    xmlSchema = XmlSchema.Read(schemaReader, ValidationCallBack);
                }
                readerSetting.Schemas.Add(xmlSchema);

                readerSetting.ValidationType = ValidationType.Schema;
                // ProcessSchemaLocation lets the document name schemas, but with XmlResolver set
                // to null no external locations can be fetched; DtdProcessing.Prohibit makes any
                // DOCTYPE raise an XmlException, which the catch turns into a false result.
                readerSetting.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                // Warnings are sent to ValidationEvent too, and it clears the flag whatever the
                // severity, so a warning fails the parse just like an error.
                readerSetting.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                readerSetting.DtdProcessing = DtdProcessing.Prohibit;
                readerSetting.XmlResolver = null;

                // With a handler attached, validation problems are reported through it instead of
                // thrown as exceptions, which is why parsing checks validationFlag after each
                // node.
                readerSetting.ValidationEventHandler += new ValidationEventHandler(ValidationEvent);

                // A null xml makes StringReader throw ArgumentNullException, which the general
                // catch turns into a false result.
                StringReader sr = new StringReader(xml);
                xmlValidator = XmlReader.Create(sr, readerSetting);

                // curName holds the parent action tag while nextName points at the field whose
                // text is expected next; when no field is pending, nextName holds the action tag
                // itself.
                string curName = string.Empty;
                string nextName = string.Empty;
                // Stays null until the first action start tag; a later action tag replaces it
                // before the previous one is used anywhere.
                Priridex.Actions.Action nextAction = null;
                while (xmlValidator.Read())
                {
                    switch (xmlValidator.NodeType)
                    {
                        case XmlNodeType.Element:
                            // The specific action: is it download, media, update,....
                            if (xmlValidator.Name.Equals(FILEDOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nextAction = new ActionDownload();
                                nextAction.Type = ActionList.ACTIONTYPE.FILE_DOWNLOAD;
                                nextName = FILEDOWNLOAD;
                            }
                            else if (xmlValidator.Name.Equals(MEDIADOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nextAction = new ActionMedia();
                                nextAction.Type = ActionList.ACTIONTYPE.MEDIA_DOWNLOAD;
                                nextName = MEDIADOWNLOAD;

                            }
                            else if (xmlValidator.Name.Equals(UPDATEDOWNLOAD, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nextAction = new ActionUpdate();
                                nextAction.Type = ActionList.ACTIONTYPE.UPDATE_DOWNLOAD;
                                nextName = UPDATEDOWNLOAD;
                            }
                            else if (xmlValidator.Name.Equals(FILEDELETE, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nextAction = new ActionDelete();
                                nextAction.Type = ActionList.ACTIONTYPE.FILE_DELETE;
                                nextName = FILEDELETE;
                            }
                            else if (xmlValidator.Name.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nextAction = new ActionSetConfig();
                                nextAction.Type = ActionList.ACTIONTYPE.SYSTEM_CONFIG;
                                nextName = SETCONFIG;
                            }
                            else if (xmlValidator.Name.Equals(EXPIREDLOGIN, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // No action object is made for login results; after this element
                                // the login check at the bottom of the loop leaves it, and the
                                // call still returns true, keeping any actions already added.
                                login = Program.LoginSetting.LOGIN_EXPIRED;
                                nextName = EXPIREDLOGIN;
                            }
                            else if (xmlValidator.Name.Equals(INVALIDLOGIN, StringComparison.CurrentCultureIgnoreCase))
                            {
                                login = Program.LoginSetting.LOGIN_INVALID;
                                nextName = INVALIDLOGIN;
                            }
                            else
                            {
                                // More specific, what has the action download??? i.e. where it is, what it is,...
                                if (xmlValidator.Name.ToUpper().Equals(ACCESSURL))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = ACCESSURL;
                                        // This break leaves the switch, so once a field tag is
                                        // recognized no further checks run for this node.
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(RESPONSEURL))
                                {
                                    if (nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD) || nextName.Equals(FILEDOWNLOAD) || nextName.Equals(FILEDELETE) || nextName.Equals(SETCONFIG))
                                    {
                                        curName = nextName;
                                        nextName = RESPONSEURL;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(FILENAME))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD) || nextName.Equals(FILEDELETE))
                                    {
                                        curName = nextName;
                                        nextName = FILENAME;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(LOCATION))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD) || nextName.Equals(FILEDELETE))
                                    {
                                        curName = nextName;
                                        nextName = LOCATION;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(SIZE))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = SIZE;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(CONVERSION))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = CONVERSION;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(ENCRYPTION))
                                {
                                    if (nextName.Equals(MEDIADOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = ENCRYPTION;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.ToUpper().Equals(ACTIONTIME))
                                {
                                    if (nextName.Equals(UPDATEDOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = ACTIONTIME;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.Equals(KEY, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (nextName.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        curName = nextName;
                                        nextName = KEY;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.Equals(VALUE, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (nextName.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        curName = nextName;
                                        nextName = VALUE;
                                        break;
                                    }
                                }
                                if (xmlValidator.Name.Equals(DATA, StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (nextName.Equals(SETCONFIG, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        curName = nextName;
                                        nextName = DATA;
                                        break;
                                    }
                                }
                                // MD5 is checked last
                                if (xmlValidator.Name.ToUpper().Equals(MD5))
                                {
                                    if (nextName.Equals(FILEDOWNLOAD) || nextName.Equals(MEDIADOWNLOAD) || nextName.Equals(UPDATEDOWNLOAD))
                                    {
                                        curName = nextName;
                                        nextName = MD5;
                                    }
                                }
                            }
                            // Ends the Element case for action tags and for child tags that
                            // matched nothing, leaving nextName as it was.
                            break;
                        // Whitespace between tags arrives as Whitespace nodes, not Text, so it
                        // never reaches this switch; an empty field such as <FILE/> produces no
                        // Text node, leaving nextName on the field name, and later fields of that
                        // action are then ignored.
                        case XmlNodeType.Text:
                            switch (nextName)
                            {
                                case ACCESSURL:
                                    ((ActionDownload)nextAction).AccessUrl = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case RESPONSEURL:
                                    // ResponseUrl belongs to the base Action, so no cast is needed
                                    // and all five action kinds accept it.
                                    nextAction.ResponseUrl = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case FILENAME:
                                    ((ActionFile)nextAction).Filename = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case LOCATION:
                                    ActionFile fileAction = (ActionFile)nextAction;
                                    // "Program Files" is 13 characters, so adding 14 also skips
                                    // the slash; for "C:/Program Files/Vendor/app" the index is 3,
                                    // the substring starts at 17, and "Vendor/app" is joined to
                                    // ProgramFilesFolderName with every backslash then turned into
                                    // a forward slash.
                                    if (xmlValidator.Value.Contains("Program Files/"))
                                    {
                                        fileAction.FilePath = System.IO.Path.Combine(FileHandling.FileHelperMethods.ProgramFilesFolderName, xmlValidator.Value.Substring(xmlValidator.Value.IndexOf("Program Files") + 14)).Replace("\\", "/");
                                    }
                                    else
                                    {
                                        fileAction.FilePath = xmlValidator.Value;
                                    }

                                    nextName = curName;
                                    break;
                                case SIZE:
                                    ((ActionDownload)nextAction).Size = Convert.ToInt32(xmlValidator.Value);
                                    nextName = curName;
                                    break;
                                case ACTIONTIME:
                                    ((ActionUpdate)nextAction).ActionTime = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case ENCRYPTION:
                                    ((ActionMedia)nextAction).Encryption = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case KEY:
                                    ((ActionSetConfig)nextAction).KeyName = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case CONVERSION:
                                    ((ActionDownload)nextAction).Conversion = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case VALUE:
                                    ((ActionSetConfig)nextAction).ValueName = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case DATA:
                                    ((ActionSetConfig)nextAction).ValueData = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                case MD5:
                                    ((ActionDownload)nextAction).MD5Checksum = xmlValidator.Value;
                                    nextName = curName;
                                    break;
                                default: break;
                            }
                            break;
                        // End tags of the five action kinds append the action and clear both
                        // names, while end tags of fields need nothing because their text already
                        // restored nextName. Actions are added as each one closes, so those
                        // already added stay in the list if a later node fails the parse.
                        case XmlNodeType.EndElement:
                            if (xmlValidator.Name.ToUpper().Equals(FILEDOWNLOAD))
                            {
                                // Store the completed action in the global action list
                                ActionList.myList.Add(nextAction);
                                curName = string.Empty;
                                nextName = string.Empty;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(MEDIADOWNLOAD))
                            {
                                ActionList.myList.Add(nextAction);
                                curName = string.Empty;
                                nextName = string.Empty;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(UPDATEDOWNLOAD))
                            {
                                ActionList.myList.Add(nextAction);
                                curName = string.Empty;
                                nextName = string.Empty;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(FILEDELETE))
                            {
                                ActionList.myList.Add(nextAction);
                                curName = string.Empty;
                                nextName = string.Empty;
                            }
                            else if (xmlValidator.Name.ToUpper().Equals(SETCONFIG))
                            {
                                ActionList.myList.Add(nextAction);
                                curName = string.Empty;
                                nextName = string.Empty;
                            }
                            break;
                        case XmlNodeType.Attribute:
                        case XmlNodeType.Comment:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                        case XmlNodeType.EndEntity:
                        case XmlNodeType.XmlDeclaration:
                        default: break;
                    }

                    // Process error logging in the validation event
                    if (login != Program.LoginSetting.LOGIN_VALID)  break;
                    // Validation problems are raised while Read moves to a node, and the switch
                    // has already acted on that node by the time the flag is checked here, so its
                    // data may already be applied.
                    if (validationFlag == false)
                    {
                        xmlValidator.Close();
                        return false;
                    }
                }
                xmlValidator.Close();
                returnTypeFlag = true;
            }
            catch (FileNotFoundException nfe) { LogManager.Log(LoggingLevel.LOG_INFO, errorInfo + ": NotFound Error : " + xml + "\n " + nfe.Message); returnTypeFlag = false; }
            catch (XmlException xe) { LogManager.Log(LoggingLevel.LOG_INFO, errorInfo + ": Other Error: " + xml + "\n " + xe.Message); returnTypeFlag = false; }
            catch (Exception gen) { LogManager.Log(LoggingLevel.LOG_INFO, errorInfo + ": General Error: " + xml + "\n " + gen.Message); returnTypeFlag = false; }

            return returnTypeFlag;

        }

        /// <summary>
        /// Handles every validation event from the document reader and clears the flag whatever the
        /// severity.
        /// </summary>
        private void ValidationEvent(object sender, ValidationEventArgs e)
        {
            LogManager.Log(LoggingLevel.LOG_INFO, "XML Validation Error: " + e.Message);
            validationFlag = false;         
        }

        /// <summary>
        /// Used only while reading the schema; it writes to the console and changes no state, so
        /// schema problems never affect the result.
        /// </summary>
        private static void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            if (args.Severity == XmlSeverityType.Warning)
            {
                // This text is printed for every warning-severity event, whatever the actual cause
                // in args.Message.
                System.Console.WriteLine("\tWarning: Matching schema not found.  No validation occurred." + args.Message);
            }
            else
            {
                System.Console.WriteLine("\tValidation error: " + args.Message);
            }
        }
    }
}
