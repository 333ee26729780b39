/*
 * Represents one debug record as a dictionary of column values keyed by eColumn. Instances come
 * only from CreateLine, since the constructor is private; the constructor creates every column key
 * and CreateLine fills each one with a value. The typed properties read single columns back.
 * ToString joins the columns with '|' in a fixed order, cutting the message to
 * Debugger.MaxDebugLineSize and turning CRLF into LF.
 */
namespace Storage.CrmDataProvider.PerfectCoding {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;

    public class DebugLine {
        #region Statics...
        /// <summary>
        /// A free object supplied by the caller of CreateLine; ToString leaves it out.
        /// </summary>
        private object tag;
        private string responseMsg;
        private Dictionary<eColumn, object> attribute
                    = new Dictionary<eColumn, object>();
        #endregion Statics...
        #region Constructors...
        /// <summary>
        /// Seeds all nine column keys so later lookups by eColumn find an entry; the values stay
        /// null until CreateLine assigns them.
        /// </summary>
        private DebugLine() {
            this.attribute.Add(eColumn.TimeStamp, null);
            this.attribute.Add(eColumn.MessageType, null);
            this.attribute.Add(eColumn.MethodName, null);
            this.attribute.Add(eColumn.Message, null);
            this.attribute.Add(eColumn.ThreadNameAndID, null);
            this.attribute.Add(eColumn.LegacyColumnInvokes, null);
            this.attribute.Add(eColumn.MethodInstanceID, null);
            this.attribute.Add(eColumn.CallingAssembly, null);
            this.attribute.Add(eColumn.EOLIdentifier, null);
        }
        #endregion Constructors...
        #region Public properties...
        public object Tag {
            get {
                return this.tag;
            }
            set {
                this.tag = value;
            }
        }
        #endregion Public properties...
        #region Factories..
        /// <summary>
        /// Factory of a debugline object
        /// </summary>
        internal static DebugLine CreateLine(
                                       Debugger.eMsgType inMessageType,
                                       string inMessage,
                                       string inMethodInstanceName,
                                       string inMethodName,
                                       string inCallingAssemblyName,
                                       object inOptionalTag) {
            // The nested Attribute initializer writes through the indexer into the dictionary the
            // constructor built, as the property has no setter. The message type is padded to 12
            // characters with underscores, e.g. Error plus seven underscores; no eMsgType name
            // exceeds 12, so that column is always 12 wide. An unnamed thread has a null Name,
            // which concatenation treats as empty, giving e.g. #7.
            return new DebugLine {
                Attribute = {
                                        [eColumn.TimeStamp] = DateTime.Now,
                                        [eColumn.MessageType] = inMessageType.ToString().PadRight(12,'_'),
                                        [eColumn.MethodName] = inMethodName,
                                        [eColumn.Message] = string.Empty,
                                        [eColumn.ThreadNameAndID] = Thread.CurrentThread.Name +"#"+Thread.CurrentThread.ManagedThreadId.ToString(),
                                        [eColumn.LegacyColumnInvokes] = "0",
                                        [eColumn.MethodInstanceID] = inMethodInstanceName + "#" + inMethodName,
                                        [eColumn.CallingAssembly] = inCallingAssemblyName,
                                        [eColumn.EOLIdentifier] = "EOL" },
                                    responseMsg = string.Empty,
                                    Tag = inOptionalTag
            };
        }
        #endregion Factories...
        #region Methods...
        /// <summary>
        /// ToString writes the columns in its own fixed order, not by these numeric values; the 99
        /// on EOLIdentifier only labels the closing column.
        /// </summary>
        public enum eColumn {
            TimeStamp       = 0,
            MessageType     = 1,
            MethodName      = 2,
            Message         = 3,
            ThreadNameAndID = 4,
            LegacyColumnInvokes = 5,
            MethodInstanceID = 6,
            CallingAssembly = 7,
            EOLIdentifier = 99
        }
        #endregion Methods...
        #region Public properties...
        public Dictionary<eColumn, object> Attribute {
            get { return this.attribute; }
        }
        public DateTime TimeStamp {
            // An unboxing cast; it holds because CreateLine stores a DateTime in this column.
            get { return (DateTime)this.Attribute[eColumn.TimeStamp]; }
        }
        public string MessageType {
            get { return this.Attribute[eColumn.MessageType].ToString(); }
        }
        public string MethodName {
            get { return this.Attribute[eColumn.MethodName].ToString(); }
        }
        public string CallingAssembly {
            get { return this.Attribute[eColumn.CallingAssembly].ToString(); }
        }
        public string Message {
            get { return this.Attribute[eColumn.Message].ToString().Trim(); }
            // Null becomes an empty string, so Message and ToString never meet a null value in
            // this column; the getter trims as well because Attribute is public and can be written
            // to without going through this setter.
            set {
                if (value != null) {
                    this.Attribute[eColumn.Message] = value.Trim();
                }
                else {
                    this.Attribute[eColumn.Message] = String.Empty;
                }
            }
        }
        public string ThreadNameAndID {
            get { return this.Attribute[eColumn.ThreadNameAndID].ToString(); }
        }
        public string LegacyColumnInvokes
        {
            get { return this.Attribute[eColumn.LegacyColumnInvokes].ToString(); }
            // Stores the value unchanged, without the trimming or null handling that Message
            // applies.
            set
            {
                this.Attribute[eColumn.LegacyColumnInvokes] = value;
            }
        }
        public string MethodInstanceID {
            get { return this.Attribute[eColumn.MethodInstanceID].ToString(); }
        }
        /// <summary>
        /// Converts a DebugLine to Debugline PipeText 
        /// </summary>
        /// <returns>The concatenated debugline text</returns>
        public override string ToString() {
            StringBuilder pipeLine = new StringBuilder();
            // The format is day.month.year, 24-hour time, then six fraction digits after a colon
            // rather than a dot.
            pipeLine.Append(((DateTime)this.Attribute[eColumn.TimeStamp]).ToString("dd.MM.yyyy HH:mm:ss:ffffff"));
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.MessageType].ToString());
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.MethodName].ToString());
            pipeLine.Append('|');
            // If MaxDebugLineSize = 0 or less there are no limits in size of a debugline
            if (Debugger.MaxDebugLineSize > 0) {
                // Example: with the default limit of 2048, a 3000-character message contributes
                // only its first 2048 characters, while a message of exactly 2048 is kept whole.
                if (this.Attribute[eColumn.Message].ToString().Length > Debugger.MaxDebugLineSize) {
                    pipeLine.Append(this.Attribute[eColumn.Message].ToString(), 0, Debugger.MaxDebugLineSize);
                }
                else {
                    pipeLine.Append(this.Attribute[eColumn.Message].ToString());
                }
            }
            else
                pipeLine.Append(this.Attribute[eColumn.Message].ToString());
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.ThreadNameAndID].ToString());
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.LegacyColumnInvokes].ToString());
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.MethodInstanceID].ToString());
            pipeLine.Append('|');
            pipeLine.Append(this.Attribute[eColumn.CallingAssembly].ToString());
            pipeLine.Append('|');
            // The EOL column closes the line; afterwards every CRLF in the whole line, in any
            // column, becomes a single LF.
            pipeLine.Append(this.Attribute[eColumn.EOLIdentifier].ToString());
            // translate the "Windows Carriage Return" into a "Linux Linefeed"
            pipeLine.Replace("\r\n", "\n");
            return pipeLine.ToString();
        }
        #endregion Public properties...
    }
}
