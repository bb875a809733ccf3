/*
 * Turns the strings a reader sends into TagInfo, NotifyInfo, ReaderInfo, Hashtable and I/O info
 * objects: tag lists, notifications, state listings, heartbeats and I/O events, each in line-based
 * text or XML. Most public entry points sniff the format, usually by looking for '<' or a marker
 * string, then hand the data to a text or an XML routine. The text routines replace each CRLF with
 * a NUL and split on that character, so every line becomes one array element. Notification parsing
 * reuses the tag-list parsers, and custom-format tags go either through a '$'-delimited format
 * walker or a fixed comma layout. Besides the static chZero separator, the one shared object is
 * moPadLock, which the two state parsers hold for their whole run; the other helpers list COM
 * ports from the registry, grow arrays and map bank values to digits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Xml;

namespace ixviLor
{
	/// <summary>
	/// Utilities for Alien Reader devices.
	/// </summary>
	public class AlneLin
	{
        /// <summary>
        /// Lock object taken by both ParseReaderState overloads around their entire body, so calls
        /// to either overload run one at a time; no other method in this class uses it.
        /// </summary>
        private static readonly object moPadLock = new object();
        internal const int DEFAULT_TIMEOUT = 60000;
        /// <summary>
        /// The NUL character used as the line separator: CRLF pairs are replaced with "\0" and the
        /// text is split on this char, so a bare "\n" or "\r" does not end a line and stays inside
        /// the element.
        /// </summary>
        private static char chZero = Convert.ToChar((short)0);
        #region Parsing routines

        /// <summary>
        /// Parse tag list coming from the reader, either Text or XML format
        /// </summary>
        /// <param name="sData">retrieved from the reader</param>
        /// <param name="aTagList">array of TagInfo's</param>
        /// <returns>number of tags in list</returns>
        public static int ParseTagList(string sData, out TagInfo[] aTagList)
        {
            // Null or whitespace-only input returns 0 and leaves aTagList null.
            aTagList = null;
            if (sData == null) { return 0; }
            if (sData.Trim().Length == 0) { return 0; }

            // XML is chosen only when the very first character is '<'; the test runs on the
            // untrimmed string, so leading white space or a NUL before the '<' sends the data to
            // the text parser, which throws on any line without "Tag:".
            if (sData.StartsWith("<"))
            {
                return ParseXMLTagList(sData, out aTagList);
            }
            return ParseTextTagList(sData, out aTagList);
        }

        /// <summary>
        /// Parse Text tag list
        /// </summary>
        /// <param name="sData">string Text tag list</param>
        /// <param name="aTagList">array of TagInfo</param>
        /// <returns>number of tags in list</returns>
        public static int ParseTextTagList(string sData, out TagInfo[] aTagList)
        {
            List<TagInfo> tmpTagList = new List<TagInfo>();
            aTagList = null;
            if (sData == null) { return 0; }

            // Any occurrence of these markers anywhere in the response, or "(no tags)" in any
            // letter case, makes the whole response count as empty: 0 is returned and aTagList
            // stays null rather than becoming an empty array.
            if ((sData.IndexOf("Busy") != -1)
               || (sData.IndexOf("Not Connected!") != -1)
               || (sData.IndexOf("Error") != -1)
               || (sData.ToLower().IndexOf("(no tags)") != -1)
               || (sData == ""))

            {
                return 0;
            }

            // Trimming first removes a trailing CRLF, so the split does not end with an empty
            // element; each remaining line becomes one entry.
            string _sData = sData.Trim().Replace("\r\n", "\0");
            string[] astrTags = _sData.Split(chZero);
            for (int i = 0; i < astrTags.Length; i++)
            {
                // Blank lines and lines starting with '#' are skipped, which lets a whole text
                // notification, header lines included, be passed in unchanged.
                if ((astrTags[i].Trim().Length > 0)
                    && (!astrTags[i].StartsWith("#")))
                {
                    TagInfo oTag = null;

                    // Every other line must contain "Tag:"; one line without it throws, discards
                    // the tags already collected, and puts the full input in the message.
                    if (astrTags[i].IndexOf("Tag:") != -1)
                    {
                        oTag = parseTextTagString(astrTags[i]);
                    }
                    else
                    {
                        throw new Exception("Unknown tag format: " + sData);
                    }
                    if (oTag != null)
                    {
                        tmpTagList.Add(oTag);
                    }
                }
            }
            // If every line was skipped the result is a zero-length array and a count of 0, unlike
            // the early-return paths that leave aTagList null.
            aTagList = tmpTagList.ToArray();
            return tmpTagList.Count;
        }

        /// <summary>
        /// Parse XML tag list
        /// </summary>
        /// <param name="sData">XML tag list string</param>
        /// <param name="aTagList">array of TagInfo </param>
        /// <returns></returns>
        public static int ParseXMLTagList(string sData, out TagInfo[] aTagList)
        {
            aTagList = null;
            if (sData == null)
            {
                return 0;
            }
            // Any failure inside, including malformed XML or a numeric field that Int32.Parse
            // rejects in parseXMLTagData, reaches the caller as a plain Exception carrying only
            // the inner message with this method's name prepended.
            try
            {
                ArrayList alTagList = new ArrayList();
                TagInfo oTag = null;

                if (sData == null)
                {
                    return 0;
                }
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the document are not
                // fetched during LoadXml.
                doc.XmlResolver = null;
                doc.PreserveWhitespace = false;
                // NULs are stripped before loading because the character is not allowed in XML 1.0
                // and LoadXml would reject the text.
                doc.LoadXml(sData.Replace("\0", ""));

                XmlNode root = doc.DocumentElement;
                // Each direct child of the root element is one tag; a root with no children
                // returns 0 with aTagList null.
                if (root.HasChildNodes)
                {
                    XmlNode xnodeTag = root.FirstChild;
                    oTag = null;
                    while (xnodeTag != null)
                    {
                        // parseXMLTagData returns null for non-element nodes and childless
                        // elements, so comments or empty elements are skipped rather than
                        // producing blank tags.
                        oTag = parseXMLTagData(xnodeTag);
                        if (oTag != null)
                        {
                            alTagList.Add(oTag);
                        }
                        oTag = null;
                        xnodeTag = xnodeTag.NextSibling;
                    }
                    // alTagList is created before this point, so this branch always runs; aTagList
                    // becomes a zero-length array when no child produced a tag.
                    if (alTagList != null)
                    {
                    	aTagList = (TagInfo[])alTagList.ToArray(typeof(TagInfo));
                    	return alTagList.Count;
                    }
                    aTagList = null;
                    return 0;
                }
                return 0;
            }
            catch (Exception ex)
            {
                throw new Exception("Exception in AlneLin.ParseXMLTagList: " + ex.Message);
            }

        }

        /// <summary>
        /// Parse out only the notify header (not tags) from a NOTIFY command
        /// </summary>
        /// <param name="sNotification">raw notification string</param>
        /// <param name="tagList">leftover data after NotifyInfo in the string</param>
        /// <returns>General reader notify info</returns>
        internal static NotifyInfo ParseNotifyHeader(string sNotification, out string tagList)
        {
            // Text only: withTags false makes parseTextNotification gather every non-'#' line,
            // each followed by CRLF, into tagList instead of parsing it, so the caller receives
            // the header fields and the raw tag lines separately; tagList stays null when there
            // are none.
            NotifyInfo oNotifyInfo = null;
            tagList = null;
            oNotifyInfo = parseTextNotification(sNotification, false, out tagList);
            return oNotifyInfo;
        }

        /// <summary>
        /// Parse notification from a Alien Reader to a tags data structure in either Text or XML format
        /// </summary>
        /// <param name="sNotification">raw notification from reader</param>
        /// <param name="oNotifyInfo">Top-level notification structure</param>
        /// <returns>number of tags in the notification</returns>
        public static int ParseNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            oNotifyInfo = null;
            // sNotification must not be null, since IndexOf is called on it directly. The
            // "<VeldeRel-" marker selects the XML path, and cutting the string at the marker drops
            // anything before the root element, such as an XML declaration or a leading text line.
            int idx = sNotification.IndexOf("<VeldeRel-");
            if (idx >= 0)
            {
                return ParseXMLNotification(sNotification.Substring(idx), out oNotifyInfo);
            }
            return ParseTextNotification(sNotification, out oNotifyInfo);

        }

        /// <summary>
        /// Parse notification from an Alien Reader that is in Text mode
        /// </summary>
        /// <param name="sNotification">raw notification from Alien reader </param>
        /// <param name="withTags">true = need to strip off taglist</param>
        /// <param name="tagList">leftover taglist after NotifyInfo attributes</param>
        /// <returns>NotifyInfo structure</returns>
        internal static NotifyInfo parseTextNotification(string sNotification, bool withTags, out string tagList)
        {
            NotifyInfo oNotifyInfo = null;
            tagList = null;
            if (sNotification == null) return null;

            // Everything before the first '#' is dropped; the input must contain a '#', because
            // IndexOf returns -1 otherwise and Substring(-1) throws ArgumentOutOfRangeException.
            int index = sNotification.IndexOf('#');
            string _sNotification = sNotification.Substring(index);
            int numTags = 0;
            int counter = 0;
            StringBuilder sb = new StringBuilder(_sNotification);
            StringBuilder tags = new StringBuilder();

            sb.Replace("\r\n", "\0");
            string sNotify = sb.ToString();
            string[] strArray = sNotify.Split(Convert.ToChar((short)0));
            // numTags is the upper bound, one less than the element count, and the loop starts at
            // 1, so the first and the last elements are never inspected. Example:
            // "#Head\r\n#ReaderName: R1\r\nTag:A\r\n" splits into ["#Head", "#ReaderName: R1",
            // "Tag:A", ""]; numTags is 3 and i takes 1 and 2, so the trailing empty element is the
            // one skipped. Without a final CRLF the last real line is skipped instead.
            numTags = strArray.GetUpperBound(0);
            oNotifyInfo = new NotifyInfo();
            for (int i = 1; i < numTags; i++)
            {
                string line = strArray[i];
                if (line.Length > 0)
                {
                    if (line.StartsWith("#"))
                    {
                        // Header lines have the form "#Name: Value", and a line without ": " is
                        // ignored. For "#ReaderName: R1", idx is 11, sName is "ReaderName" and
                        // sValue is "R1".
                        int idx = line.IndexOf(": ");
                        if (idx < 0) continue;
                        string sName = line.Substring(1, idx - 1);
                        string sValue = line.Substring(idx + 2, line.Length - (idx + 2));
                        // Names not listed are ignored, and every value is stored as a string
                        // without conversion; if a name repeats, the later line overwrites the
                        // earlier one.
                        switch (sName)
                        {
                            case "ReaderName":
                                oNotifyInfo.ReaderName = sValue;
                                break;
                            case "ReaderType":
                                oNotifyInfo.ReaderType = sValue;
                                break;
                            case "IPAddress":
                                oNotifyInfo.IPAddress = sValue;
                                break;
                            case "CommandPort":
                                oNotifyInfo.CommandPort = sValue;
                                break;
                            case "Time":
                                oNotifyInfo.Time = sValue;
                                break;
                            case "Reason":
                                oNotifyInfo.Reason = sValue;
                                break;
                            case "StartTriggerLines":
                                oNotifyInfo.StartTriggerLines = sValue;
                                break;
                            case "StopTriggerLines":
                                oNotifyInfo.StopTriggerLines = sValue;
                                break;
                            case "MACAddress":
                                oNotifyInfo.MACAddress = sValue;
                                break;

                        }
                        continue;
                    }
                    // Non-'#' lines are only counted when tags will be parsed, and only copied out
                    // when they will not.
                    if (withTags)
                    {
                        counter++;  // just to see if we actually have tags after NotifyInfo attributes
                    }
                    else
                    {
                        tags.Append(line + "\r\n");
                    }
                }
            }
            if (withTags)
            {
                TagInfo[] taglist = null;
                // Tags are parsed by handing the whole text from the first '#' to
                // ParseTextTagList, not just the counted lines, so that call also sees the lines
                // the loop skipped and applies its own rules: it throws on a non-'#' line without
                // "Tag:", and returns 0, leaving TagList null, if "Error", "Busy" or similar text
                // appears anywhere, header values included.
                if (counter > 0)
                {
                    if (ParseTextTagList(_sNotification, out taglist) > 0)
                    {
                        oNotifyInfo.TagList = taglist;
                    }
                    else
                    {
                        oNotifyInfo.TagList = null;
                    }
                }
            }
            // tags only grows when withTags is false, so tagList stays null whenever tags are
            // parsed.
            if (tags.Length > 0)
            {
                tagList = tags.ToString();
            }
            return oNotifyInfo;
        }

        /// <summary>
        /// Parse notification from an Alien Reader that is in Text mode
        /// </summary>
        /// <param name="sNotification">raw Text notification from reader</param>
        /// <param name="oNotifyInfo">parsed notification</param>
        /// <returns>number of tags inside the notification</returns>
        public static int ParseTextNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            string tagList = null;
            oNotifyInfo = parseTextNotification(sNotification, true, out tagList);
            // The count comes from TagList; 0 is returned when it is null, for example when
            // ParseTextTagList found nothing.
            if (oNotifyInfo.TagList != null)
            {
                return oNotifyInfo.TagList.Length;
            }
            return 0;
        }

        /// <summary>
        /// Parse notification from an Alien Reader that is in XML mode
        /// </summary>
        /// <param name="sNotification">raw XML string</param>
        /// <param name="withTags">true = include tags in returned structure; false = strip off tags</param>
        /// <returns>parsed Notify structure</returns>
        internal static NotifyInfo parseXmlNotificaton(string sNotification, bool withTags)
        {
            NotifyInfo oNotifyInfo = null;
            ArrayList alTags = new ArrayList();

            // Text before the first '<' is discarded, and input without any '<' makes
            // Substring(-1) throw. Load errors are not caught in this method and reach the caller.
            int index = sNotification.IndexOf('<');
            string _sNotification = sNotification.Substring(index);
            TagInfo oTag = null;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = false;
            doc.LoadXml(_sNotification.Replace("\0", ""));

            XmlNode root = doc.DocumentElement;
            // oNotifyInfo is created only when the root has children.
            if (root.HasChildNodes)
            {
                oNotifyInfo = new NotifyInfo();
                // The loop ends at the first child that is not an element, so a comment between
                // fields stops the reading of every field after it.
                for (XmlNode xnodeOverall = root.FirstChild; (xnodeOverall != null) && (xnodeOverall.NodeType == XmlNodeType.Element); xnodeOverall = xnodeOverall.NextSibling)
                {
                    XmlNode xnodeSub, xnodeTag;
                    string sName = xnodeOverall.Name;

                    if (xnodeOverall.HasChildNodes)
                    {
                        xnodeSub = xnodeOverall.FirstChild;
                            // For a text-only element, FirstChild is its text node and Value is
                            // the text; for the tag-list element FirstChild is an element, whose
                            // Value is null.
                            string sValue = xnodeSub.Value;
                            switch (sName)
                            {
                                case "ReaderName":
                                    oNotifyInfo.ReaderName = sValue;
                                    break;
                                case "ReaderType":
                                    oNotifyInfo.ReaderType = sValue;
                                    break;
                                case "IPAddress":
                                    oNotifyInfo.IPAddress = sValue;
                                    break;
                                case "CommandPort":
                                    oNotifyInfo.CommandPort = sValue;
                                    break;
                                case "Time":
                                    oNotifyInfo.Time = sValue;
                                    break;
                                case "Reason":
                                    oNotifyInfo.Reason = sValue;
                                    break;
                                case "StartTriggerLines":
                                    oNotifyInfo.StartTriggerLines = sValue;
                                    break;
                                case "StopTriggerLines":
                                    oNotifyInfo.StopTriggerLines = sValue;
                                    break;
                                case "MACAddress":
                                    oNotifyInfo.MACAddress = sValue;
                                    break;
                                case "VeldeRel-Tag-List":
                                    // Tag entries are read only when withTags is true; each
                                    // element child that has children becomes one TagInfo, using
                                    // the same field names and conversions as parseXMLTagData.
                                    if (xnodeOverall.HasChildNodes && withTags)
                                    {
                                        xnodeTag = xnodeOverall.FirstChild;
                                        while (xnodeTag != null)
                                        {
                                            if (xnodeTag.NodeType == XmlNodeType.Element && xnodeTag.HasChildNodes)
                                            {
                                                XmlNode xnodeTagData = xnodeTag.FirstChild;
                                                oTag = new TagInfo();
                                                while (xnodeTagData != null)
                                                {
                                                    if (xnodeTagData.NodeType == XmlNodeType.Element)
                                                    {
                                                        sName = xnodeTagData.Name;
                                                        xnodeSub = xnodeTagData.FirstChild;
                                                        if (xnodeSub.NodeType == XmlNodeType.Text)
                                                        {
                                                            string sVal = xnodeSub.Value;
                                                            if (sValue != "")
                                                            {
                                                                switch (sName)
                                                                {
                                                                    case "TagID":
                                                                        oTag.TagID = sVal;
                                                                        break;
                                                                    case "DiscoveryTime":
                                                                        oTag.DiscoveryTime = sVal;
                                                                        break;
                                                                    case "LastSeenTime":
                                                                        oTag.LastSeenTime = sVal;
                                                                        break;
                                                                    case "Antenna":
                                                                        // Int32.Parse is not guarded here, so a non-numeric
                                                                        // count or antenna value throws out of the whole
                                                                        // notification parse.
                                                                        oTag.Antenna = Int32.Parse(sVal);
                                                                        break;
                                                                    case "ReadCount":
                                                                        oTag.ReadCount = Int32.Parse(sVal);
                                                                        break;
                                                                    case "RxAntenna":
                                                                        oTag.RxAntenna = Int32.Parse(sVal);
                                                                        break;
                                                                    case "TxAntenna":
                                                                        oTag.TxAntenna = Int32.Parse(sVal);
                                                                        break;
                                                                    case "Protocol":
                                                                        // The cast accepts any integer, including values
                                                                        // that match no named RFIDProtocol member.
                                                                        oTag.Protocol = (RFIDProtocol)Int32.Parse(sVal);
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    xnodeTagData = xnodeTagData.NextSibling;
                                                }
                                                // A tag entry is added even when none of its child
                                                // names matched, leaving a TagInfo with default
                                                // fields.
                                                alTags.Add(oTag);
                                                oTag = null;
                                            }
                                            xnodeTag = xnodeTag.NextSibling;
                                        }
                                    }
                                    break;
                            }
                    }
                }
            }
            // alTags is never null, so with withTags true TagList is always an array, empty when
            // the notification carried no tag entries; with withTags false it is null.
            if (alTags != null && withTags != false)
            {
                oNotifyInfo.TagList = (TagInfo[])alTags.ToArray(typeof(TagInfo));
            }
            else
            {
                oNotifyInfo.TagList = null;
            }
            return oNotifyInfo;
        }

        /// <summary>
        /// Parse notification from an Alien Reader that is in XML mode
        /// </summary>
        /// <param name="sNotification">raw string XML notification</param>
        /// <param name="oNotifyInfo">parsed NotifyInfo</param>
        /// <returns></returns>
        public static int ParseXMLNotification(string sNotification, out NotifyInfo oNotifyInfo)
        {
            // Returns the number of parsed tag entries, which is 0 both for an empty tag list and
            // for a notification without one.
            oNotifyInfo = parseXmlNotificaton(sNotification, true);
            if (oNotifyInfo.TagList != null)
            {
                return oNotifyInfo.TagList.Length;
            }
            return 0;
        }

        /// <summary>
        /// Put reader info into a state-machine
        /// </summary>
        /// <param name="sSettings">string state settings</param>
        /// <returns>HashTable state-machine</returns>
        public static Hashtable ParseReaderState(string sSettings)
        {
        	// Splits the settings at CRLF and reads each line as "Key = Value": the key is the
        	// trimmed text before the first '=' and the value is the trimmed rest, so "Mode = a=b"
        	// gives key "Mode" and value "a=b". Empty lines, lines starting with '*' and lines
        	// containing "Error" anywhere are dropped.
        	lock (moPadLock)
        	{
	            Hashtable hst = new Hashtable();
	            string sValues = sSettings.Replace("\r\n", "\0");
	            string[] saLines = sValues.Split(Convert.ToChar((short)0));

	            foreach (string sLine in saLines)
	            {
	                if ((sLine.Length > 0) && (!sLine.StartsWith("*")) && (sLine.IndexOf("Error") == -1))
	                {
	                    int iIdx = sLine.IndexOf("=");
	                    string sKey = null;
	                    string sVal = null;
	
	                    int iTotIdx = iIdx;
	                    if (iIdx >= 0)
	                    {
	                        sKey = sLine.Substring(0, iTotIdx).Trim();
	                        sVal = sLine.Substring(iIdx + 1).Trim();
	                        try
	                        {
	                            // Hashtable.Add throws ArgumentException on a repeated key;
	                            // swallowing it keeps the first value seen for that key.
	                            hst.Add(sKey, sVal);
	                        }
	                        catch
	                        {
	                            // Do nothing - duplicate
	                        }
	                        continue;
	                    }
	                    try
	                    {
	                        // Lines without '=' are kept as flags: the trimmed line is the key and
	                        // the value is null.
	                        hst.Add(sLine.Trim(), null);
	                    }
	                    catch
	                    {
	                        // Do nothing - duplicate
	                    }
	                }
	            }
                return hst;
            }
        }

        /// <summary>
        /// Put reader info into a state-machine
        /// </summary>
        /// <param name="sSettings">string state settings</param>
        /// <param name="bDiscardHelpInfo">true = discard state help info (prefixed with "(")</param>
        /// <returns>HashTable state-machine</returns>
        public static Hashtable ParseReaderState(string sSettings, bool bDiscardHelpInfo)
        {
        	// Uses the same line rules and the same lock as the single-argument overload; the
        	// difference is how a '(' before the '=' is treated.
        	lock (moPadLock)
        	{
	            Hashtable hst = new Hashtable();
	            string sValues = sSettings.Replace("\r\n", "\0");
	            string[] saLines = sValues.Split(Convert.ToChar((short)0));
	
	            foreach (string sLine in saLines)
	            {
	                if ((sLine.Length > 0) && (!sLine.StartsWith("*")) && (sLine.IndexOf("Error") == -1))
	                {
	                    int iIdx = sLine.IndexOf("=");
	                    int iIdxHelp = sLine.IndexOf("(");
	                    string sKey = null;
	                    string sVal = null;
	
	                    int iTotIdx = iIdx;
	                    if (iIdx >= 0)
	                    {
	                        // When bDiscardHelpInfo is set and a '(' appears after position 0, the
	                        // key ends at whichever of '(' and '=' comes first, while the value
	                        // still starts after '='. Example: "Speed (m/s) = 5" gives key "Speed"
	                        // instead of "Speed (m/s)" and value "5"; in "Mode = On (auto)" the
	                        // '=' comes first, so the key is "Mode" and the help text stays in the
	                        // value "On (auto)".
	                        if (iIdxHelp > 0)
	                        {
	                            if (bDiscardHelpInfo)
	                            {
	                                iTotIdx = (iIdxHelp < iIdx) ? iIdxHelp : iIdx;
	                            }
	                        }
	                        sKey = sLine.Substring(0, iTotIdx).Trim();
	                        sVal = sLine.Substring(iIdx + 1).Trim();
	                        try
	                        {
	                            // As in the other overload, a duplicate key keeps its first value.
	                            hst.Add(sKey, sVal);
	                        }
	                        catch
	                        {
	                            // Do nothing - duplicate
	                        }
	                        continue;
	                    }
	                    try
	                    {
	                        hst.Add(sLine.Trim(), null);
	                    }
	                    catch
	                    {
	                        // Do nothing - duplicate
	                    }
	                }
	            }
	            return hst;
	        }
        }

        /// <summary>
        /// Parse the PCReaderInit heartbeat
        /// </summary>
        /// <param name="sHeartbeat">String sent in from reader</param>
        /// <param name="oRI">Structure containing reader state, parsed from string</param>
        public static void ParseAlienHeartbeat(string sHeartbeat, out ReaderInfo oRI)
        {
            string sName = "";
            string sValue = "";
            oRI = null;
            // Every exception is swallowed, including the one from a null sHeartbeat. oRI stays
            // null if the XML cannot be loaded or the root has no children, and it is left partly
            // filled if a later numeric field fails Int32.Parse.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.PreserveWhitespace = false;
                doc.LoadXml(sHeartbeat.Replace("\0", ""));
                XmlNode root = doc.DocumentElement;

                // Each element child of the root is one setting whose text content is its value;
                // names outside the switch are ignored.
                if (root.HasChildNodes)
                {
                    XmlNode xnodeSub = root.FirstChild;
                    oRI = new ReaderInfo();
                    while (xnodeSub != null)
                    {
                        if (xnodeSub.NodeType == XmlNodeType.Element)
                        {
                            sName = xnodeSub.Name;
                            if (xnodeSub.HasChildNodes)
                            {
                                XmlNode xnodeSubVal = xnodeSub.FirstChild;
                                if (xnodeSubVal.NodeType == XmlNodeType.Text)
                                {
                                    sValue = xnodeSubVal.Value;
                                }
                            }
                            if (sValue != "")
                            {
                                switch (sName)
                                {
                                    case "ReaderName":
                                        oRI.Name = sValue;
                                        break;
                                    case "ReaderType":
                                        oRI.Type= sValue;
                                        break;
                                    case "IPAddress":
                                        oRI.IPAddress= sValue;
                                        break;
                                    // CommandPort, HeartbeatTime and BaudRate are converted with
                                    // Int32.Parse, and CommandPort is stored as TelnetPort; the
                                    // other fields are kept as text.
                                    case "CommandPort":
                                        oRI.TelnetPort = Int32.Parse(sValue);
                                        break;
                                    case "HeartbeatTime":
                                        oRI.HeartBeatTime = Int32.Parse(sValue);
                                        break;
                                    case "MACAddress":
                                        oRI.MACAddress= sValue;
                                        break;
                                    case "BaudRate":
                                        oRI.BaudRate = Int32.Parse(sValue);
                                        break;
                                    case "ReaderVersion":
                                        oRI.ReaderVersion = sValue;
                                        break;
                                }
                            }
                        }
                        xnodeSub = xnodeSub.NextSibling;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The the reader sends one or more I/O events it prefixes each AlienIOInfo with a
        /// MAC address that preceedes the real data, so parse the events and return as array
        /// </summary>
        /// <param name="sIOevent">string data of I/O data</param>
        /// <returns>AlienIOInfo array</returns>
        public static AlienIOInfo[] ParseMultipleIOEvents(string sIOevent)
        {
            // Null input returns null.
            if (sIOevent == null) { return null; }

            string macAddress = null;
            int pos;
            // TrimStart(null) trims leading white space.
            string str = sIOevent.TrimStart(null);
            // A leading MAC prefix is assumed only when the first space comes before the first
            // comma. Example: "AA-BB IO:DI,Data:1" has its space at 5 and its comma at 11, so pos
            // is 5 and macAddress is "AA-BB"; "IO:DI, Data:1" has its comma at 5 and its space at
            // 6, so pos is -1. XML input, or text with no comma, also gives -1.
            if (str.StartsWith("<") || str.IndexOf(" ") > sIOevent.IndexOf(","))
            {
                pos = -1;
            }
            else
            {
                pos = str.IndexOf(" ");
            }
            if (pos >= 0)
            {
                macAddress = str.Substring(0, pos);
            }
            // The comma is located in the untrimmed sIOevent and the prefix is cut from it too,
            // while the space is located in the trimmed str, so the offsets line up only when the
            // input has no leading white space. A pos of -1 makes Substring(0) keep the whole
            // string.
            string sIO = sIOevent.Substring(pos+1).Trim().Replace("\0", "");

            Queue<AlienIOInfo> qIOs = null;
            // The format is chosen by whether '<' appears anywhere in the original input.
            if (sIOevent.IndexOf("<") != -1)
            {
                qIOs = parseXMLAlienIOEvents(sIO);
            }
            else
            {
                qIOs = parseTextAlienIOEvents(sIO);
            }

            AlienIOInfo[] aIOs = null;
            // Returns null, not an empty array, when the parser failed or found no events.
            if (qIOs != null && qIOs.Count > 0)
            {
                aIOs = new AlienIOInfo[qIOs.Count];
                int idx = 0;
                while (qIOs.Count > 0)
                {
                    aIOs[idx] = qIOs.Dequeue();
                    // A MAC prefix overwrites any MACAddress read per event from XML; without a
                    // prefix those values are kept.
                    if (macAddress != null)
                    {
                        aIOs[idx].MACAddress = macAddress;
                    }
                    idx++;
                }
            }
            return aIOs;
        }

        /// <summary>
        /// Parse the autoNotify event a reader sends when an I/O state changes for a DI or DO
        /// </summary>
        /// <param name="sIOevent">string representing the I/O structure sent in auto notify</param>
        /// <returns>AlienIOInfo structure</returns>
        public static AlienIOInfo ParseAlienIOEvent(string sIOevent)
        {
            AlienIOInfo oIOinfo = null;
            if (sIOevent != null)
            {
                string macAddress = null;
                int pos;
                // Uses the same prefix detection as the multi-event parser, but here both indexes
                // and the cut are taken on the trimmed _str.
                string _str = sIOevent.TrimStart(null);
                if (_str.StartsWith("<") || _str.IndexOf(" ") > _str.IndexOf(","))
                {
                    pos = -1;
                }
                else
                {
                    pos = _str.IndexOf(" ");
                }
                if (pos >= 0)
                {
                    macAddress = _str.Substring(0, pos);
                }
                string sIO = _str.Substring(pos + 1).Trim().Replace("\0", "");

                Queue<AlienIOInfo> qIOs = null;
                // The declaration test is covered by the '<' test, so any '<' in the input selects
                // the XML parser.
                if (sIOevent.IndexOf("<?xml version=\"1.0\" encoding=\"UTF-8\"?>") >= 0 || sIOevent.IndexOf("<")!=-1)
                {
                    qIOs = parseXMLAlienIOEvents(sIO);
                }
                else
                {
                    qIOs = parseTextAlienIOEvents(sIO);
                }
                if (qIOs != null && qIOs.Count > 0)
                {
                    // Only the first event is returned; any further events in the input are
                    // discarded.
                    oIOinfo = qIOs.Dequeue();
                }
                if (oIOinfo != null)
                {
                    // MACAddress is assigned even when no prefix was found, so it becomes null and
                    // replaces any MAC element read from XML.
                    oIOinfo.MACAddress = macAddress;
                }
            }
            return oIOinfo;
        }

        /// <summary>
        /// Parse the I/O events that comes back as a string of data
        /// </summary>
        /// <param name="sInput">XML input</param>
        /// <returns>queue of sequential I/O events</returns>
        private static Queue<AlienIOInfo> parseXMLAlienIOEvents(string sInput)
        {
            if (sInput == null) { return null; }

            Queue<AlienIOInfo> qIOs = new Queue<AlienIOInfo>();

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                // Every copy of this exact UTF-8 XML declaration is removed and the rest is
                // wrapped in a MULTIPLE-IOs root, so several concatenated event documents load as
                // sibling elements of one document. A declaration written any other way stays in
                // the middle of the text, LoadXml fails, and the method returns null.
                string newInput = "<MULTIPLE-IOs>" + sInput.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "") + "</MULTIPLE-IOs>";
                doc.LoadXml(newInput.Replace("\0", ""));
                XmlNode root = doc.DocumentElement;

                if (root.HasChildNodes)
                {
                    // Each element child of the wrapper is one event; the loop stops at the first
                    // non-element child.
                    for (XmlNode node = root.FirstChild; (node != null) && (node.NodeType == XmlNodeType.Element); node = node.NextSibling)
                    {
                        XmlNode xnodIO, xnodVal;
                        AlienIOInfo oIOinfo = new AlienIOInfo();
                        xnodIO = node.FirstChild;

                        // Inside an event, reading also stops at the first non-element child; only
                        // Type, Time, Data and MACAddress are used.
                        while ((xnodIO != null) && (xnodIO.NodeType == XmlNodeType.Element))
                        {
                            string sName = xnodIO.Name;
                            if (xnodIO.HasChildNodes)
                            {
                                xnodVal = xnodIO.FirstChild;
                                string sValue = xnodVal.Value;
                                switch (sName)
                                {
                                    case "Type":
                                        // A Type other than "DI" or "DO" leaves IOType at its
                                        // default value.
                                        if (sValue == "DI")
                                        {
                                            oIOinfo.IOType = eIOType.DI;
                                        }
                                        else if (sValue == "DO")
                                        {
                                            oIOinfo.IOType = eIOType.DO;
                                        }
                                        break;
                                    case "Time":
                                        oIOinfo.Time = sValue;
                                        break;
                                    case "Data":
                                        oIOinfo.Value = sValue;
                                        break;
                                    case "MACAddress":
                                        oIOinfo.MACAddress = sValue;
                                        break;
                                }
                            }
                            xnodIO = xnodIO.NextSibling;
                        }
                        // An event element is queued even if none of its children matched.
                        qIOs.Enqueue(oIOinfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged through WelbeBex.WriteLine and the whole result becomes
                // null, so events read before the failure are not returned.
                WelbeBex.WriteLine(true, "Exception in 'parseXMLAlienIOEvents(): " + ex.Message);
                qIOs = null;
            }
            return qIOs;
        }

        /// <summary>
        /// Parse single or multiple I/O events from the reader
        /// </summary>
        /// <param name="sIOevents"></param>
        /// <returns>queue of sequential I/O events</returns>
        private static Queue<AlienIOInfo> parseTextAlienIOEvents(string sIOevents)
        {
            if (sIOevents == null) { return null; }

            Queue<AlienIOInfo> qIOs = new Queue<AlienIOInfo>();

            try
            {
                // Events are separated by '\n' only; a '\r' before it stays at the end of the last
                // field and is removed by Trim. Each event is a comma-separated list of
                // "Key:Value" fields split at the first ':', so "IO:DO, Time:12:00:01, Data:3"
                // yields IO "DO", Time "12:00:01" and Data "3".
                string[] ioarr = sIOevents.Split('\n');
                for (int i = 0; i < ioarr.Length; i++)
                {
                    if (string.IsNullOrEmpty(ioarr[i]) || ioarr[i] == "\0") continue;
                    AlienIOInfo n = new AlienIOInfo();
                    foreach (string e in ioarr[i].Split(','))
                    {
                        string str = e.Trim();
                        if (string.IsNullOrEmpty(str) || str == "\0") continue;
                        if (str.Length <= 0)
                        {
                            WelbeBex.WriteLine(true, "Invalid IO format1: " + sIOevents);
                            return null;
                        }
                        int index = str.IndexOf(":");
                        if (index == -1)
                        {
                            WelbeBex.WriteLine(true, "Invalid IO format2: " + sIOevents);
                            return null;
                        }
                        string sKey = str.Substring(0, index).Trim();
                        string sVal = str.Substring(index + 1).Trim();
                        // Parsing is strict: a field without ':', an IO value other than DI or DO,
                        // or any key besides IO, Time and Data makes the whole call return null
                        // and discards events already queued. A MACAddress field is therefore
                        // rejected in text input.
                        switch (sKey)
                        {
                            case "IO":
                                if (sVal == "DI")
                                {
                                    n.IOType = eIOType.DI;
                                    break;
                                }
                                if (sVal == "DO")
                                {
                                    n.IOType = eIOType.DO;
                                    break;
                                }
                                WelbeBex.WriteLine(true, "Invalid IO type: " + sVal);
                                return null;
                            case "Time":
                                n.Time = sVal;
                                break;
                            case "Data":
                                n.Value = sVal;
                                break;
                            default:
                                WelbeBex.WriteLine(true, "Unknown IO format: " + sVal);
                                return null;
                        }
                    }
                    // A line that holds only spaces or a '\r' has no usable fields but still
                    // reaches this point, and it is queued as an event with default values.
                    qIOs.Enqueue(n);
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are logged and give null, like the validation failures
                // above.
                WelbeBex.WriteLine(true, "Exception in parseTextAlienIOEvent(): " + ex.Message);
                qIOs = null;
            }
            return qIOs;
        }

        /// <summary>
        /// Parse tag data items, either Text or XML
        /// </summary>
        /// <param name="msg">string tag data</param>
        /// <returns>TagInfo structure</returns>
        public static TagInfo ParseTagData(string msg)
        {
            if (msg == null) return null;
            // Input with neither '<' nor "Tag" anywhere is rejected with null before any parsing.
            if (msg.IndexOf("<") == -1 && msg.IndexOf("Tag") == -1)
            {
                return null;
            }
            TagInfo oTag = null;
            string sData = msg.Trim().Replace("\0", "");

            // Any '<' selects XML, and here the root element itself is treated as the tag, whereas
            // ParseXMLTagList treats each child of the root as a tag. Any load or parse error is
            // swallowed and gives null.
            if (msg.IndexOf("<") != -1)
            {
                XmlNode xnodeTag = null;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.PreserveWhitespace = false;
                    doc.LoadXml(sData);
                    xnodeTag = doc.DocumentElement;
                    oTag = parseXMLTagData(xnodeTag);
                }
                catch
                {
                }
            }
            else
            {
                // The text is not split into lines; all of it is read as one comma-separated tag,
                // and a FormatException from a numeric field is not caught here.
                oTag = parseTextTagString(sData);
            }
            return oTag;
        }

        /// <summary>
        /// Parse tag data items 
        /// </summary>
        /// <param name="customFormat">custom format string</param>
        /// <param name="msg">string that has tag</param>
        /// <returns>TagInfo tag structure</returns>
        public static TagInfo ParseTagData(string customFormat, string msg)
        {
            if (msg == null) return null;

            TagInfo oTag = null;
            // A non-null customFormat sends msg to ParseCustomTag, which can return null or throw;
            // without one, the format is sniffed by the overload above.
            if (customFormat != null)
            {
                oTag = ParseCustomTag(customFormat, msg);
            }
            else
            {
                oTag = ParseTagData(msg);
            }
            return oTag;
        }

        /// <summary>
        /// Reads one tag element: each element child's name selects a field and its text content is
        /// the value. Returns null for a non-element node or an element without children. Empty
        /// values and unknown names are skipped, and a FormatException from Int32.Parse is left to
        /// the caller: ParseTagData swallows it, ParseXMLTagList rewraps it.
        /// </summary>
        private static TagInfo parseXMLTagData(XmlNode xnodeTag)
        {
            TagInfo oTag = null;
            XmlNode xnodeTagData, xnodeSub;
            if (xnodeTag.NodeType == XmlNodeType.Element && xnodeTag.HasChildNodes)
            {
                xnodeTagData = xnodeTag.FirstChild;
                oTag = new TagInfo();
                while (xnodeTagData != null)
                {
                    if (xnodeTagData.NodeType == XmlNodeType.Element)
                    {
                        string sName = xnodeTagData.Name;
                        xnodeSub = xnodeTagData.FirstChild;
                        // Only a text first child is read, so an element whose content starts with
                        // a comment or a CDATA section is skipped.
                        if (xnodeSub.NodeType == XmlNodeType.Text)
                        {
                            string sValue = xnodeSub.Value;
                            if (sValue != "")
                            {
                                switch (sName)
                                {
                                    case "TagID":
                                        oTag.TagID = sValue;
                                        break;
                                    case "DiscoveryTime":
                                        oTag.DiscoveryTime = sValue;
                                        break;
                                    case "LastSeenTime":
                                        oTag.LastSeenTime = sValue;
                                        break;
                                    case "Antenna":
                                        oTag.Antenna = Int32.Parse(sValue);
                                        break;
                                    case "ReadCount":
                                        oTag.ReadCount = Int32.Parse(sValue);
                                        break;
                                    case "RxAntenna":
                                        oTag.RxAntenna = Int32.Parse(sValue);
                                        break;
                                    case "TxAntenna":
                                        oTag.TxAntenna = Int32.Parse(sValue);
                                        break;
                                    case "Protocol":
                                        oTag.Protocol = (RFIDProtocol)Int32.Parse(sValue);
                                        break;
                                }
                            }
                        }
                    }
                    xnodeTagData = xnodeTagData.NextSibling;
                }
            }
            return oTag;
        }

        /// <summary>
        /// Reads one comma-separated tag line such as "Tag:A1B2, Disc:10:20:30, Count:4, Ant:0".
        /// Each field is split at its first ':', with the key trimmed and the value left as is, so
        /// "Disc:10:20:30" keeps "10:20:30" whole and " Tag: A1" keeps the leading space in " A1".
        /// Fields with nothing before the ':' and unknown keys are ignored.
        /// </summary>
        private static TagInfo parseTextTagString(string msg)
        {
            TagInfo oTag = new TagInfo();
            ListDictionary dict = new ListDictionary();
            string[] saElements = msg.Split(',');
            foreach (string element in saElements)
            {
                int iIndex = element.IndexOf(":");
                if (iIndex > 0)
                {
                    string sKey = element.Substring(0, iIndex).Trim();
                    string sVal = element.Substring(iIndex + 1);

                    switch (sKey)
                    {
                        case "Tag":
                            oTag.TagID = sVal;
                            break;
                        case "Disc":
                            oTag.DiscoveryTime = sVal;
                            break;
                        case "Last":
                            oTag.LastSeenTime = sVal;
                            break;
                        case "Count":
                            // Int32.Parse tolerates surrounding spaces but throws FormatException
                            // on other text, and nothing here catches it.
                            oTag.ReadCount = Int32.Parse(sVal);
                            break;
                        case "Ant":
                            oTag.Antenna = Int32.Parse(sVal);
                            break;
                        case "CRC":
                            oTag.TagCRC = sVal;
                            break;
                        case "RxAnt":
                            oTag.RxAntenna = Int32.Parse(sVal);
                            break;
                        case "TxAnt":
                            oTag.TxAntenna = Int32.Parse(sVal);
                            break;
                        case "Proto":
                            oTag.Protocol = (RFIDProtocol)Int32.Parse(sVal);
                            break;
                        case "D1":
                        case "D2":
                        case "D3":
                        case "D4":
                        case "D5":
                        case "D6":
                        case "D7":
                        case "D8":
                            // D1 to D8 are gathered here and ordered by getTagDataArray; a
                            // repeated Dn key makes ListDictionary.Add throw ArgumentException.
                            dict.Add(sKey, sVal);
                            break;
                    }
                }
            }
            // TagDataArray is null when no D fields were present.
            oTag.TagDataArray = getTagDataArray(dict);
            return oTag;
        }

        /// <summary>
        /// Builds the data array in order of the trailing digit: pass j collects every key ending
        /// in j+1, for j from 0 to Count-1. Keys D1 and D2 give [D1, D2]. Keys D1 and D3 give a
        /// Count of 2, so only the digits 1 and 2 are searched and D3's value is left out. Returns
        /// null for an empty dictionary.
        /// </summary>
        private static string[] getTagDataArray(ListDictionary dictionary)
        {
            string[] sArrayData = null;
            if (dictionary.Count > 0)
            {
                ArrayList alist = new ArrayList();
                for (int j = 0; j < dictionary.Count; j++)
                {
                    foreach (string s in dictionary.Keys)
                    {
                        if (s.EndsWith((j + 1).ToString()))
                        {
                            alist.Add(dictionary[s]);
                        }
                    }
                }
                sArrayData = (alist.ToArray(typeof(string)) as string[]);
            }
            return sArrayData;
        }

        /// <summary>
        /// Parse a custom tag format with the format sTag 
        /// </summary>
        /// <param name="msg">custom tag data to be parsed</param>
        /// <returns>tag structure</returns>
        private static TagInfo parseMyCustomTagData(string msg)
        {
            TagInfo oTag = null;
            string _innerTag = msg.Trim();
            string[] tagChunks = _innerTag.Split(',');

            // Needs at least five comma-separated fields in a fixed order; fewer throws, and
            // ParseCustomTag rewraps that as an invalid-format exception. Each later field is read
            // on its own, and a failure in one leaves its property at the default.
            if (tagChunks.Length < 5)
            {
                throw new Exception("Unexpected tag format: " + msg + ".  Must be '%i, %a, %D %T, %p, %l'");
            }
            oTag = new TagInfo();
            try
            {
                oTag.TagID = tagChunks[0].Trim();
            }
            catch
            {
                // ignore
            }

            try
            {
                // The second field is the antenna number.
                oTag.Antenna = Int32.Parse(tagChunks[1].Trim());
            }
            catch
            {
                // ignore
            }

            try
            {
                // The third field is stored as the last-seen time when it contains ':' and is
                // otherwise parsed as a read count.
                if (tagChunks[2].IndexOf(":") != -1)
                {
                    oTag.LastSeenTime = tagChunks[2].Trim();
                }
                else
                {
                    try
                    {
                        oTag.ReadCount = Int32.Parse(tagChunks[2].Trim());
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                // The fourth field maps "0", "1" and "2" to the three protocol values; any other
                // text leaves Protocol unchanged.
                switch (tagChunks[3].Trim())
                {
                    case "0":
                        oTag.Protocol = RFIDProtocol.enumEPCglobalC0;
                        break;
                    case "1":
                        oTag.Protocol = RFIDProtocol.enumEPCglobalC1;
                        break;
                    case "2":
                        oTag.Protocol = RFIDProtocol.enumEPCglobalG2;
                        break;
                }
            }
            catch
            {
                // ignore
            }

            // NSI
            if (oTag.Protocol == RFIDProtocol.enumEPCglobalG2)
            {
                try
                {
                    // The NSI field is read only for the G2 protocol, and a field that is
                    // literally "%l" is skipped.
                    if (tagChunks[4].Trim() != "%l")
                    {
                        int int32NSI = Int32.Parse(tagChunks[4].Trim());
                        // The lowest nine bits of the integer are copied, least significant first,
                        // into one byte each (0 or 1) and printed as space-separated hex pairs; on
                        // a little-endian system 5 becomes "01 00 01 00 00 00 00 00 00". A
                        // non-numeric field is logged and NSI is left unset.
                        BitArray nsi32 = new BitArray(System.BitConverter.GetBytes(int32NSI));
                        byte[] nsi14 = new byte[9];
                        for (int i = 0; i < 9; i++)
                        {
                            nsi14[i] = (byte)(nsi32[i] ? 1 : 0);
                        }
                        oTag.NSI = System.BitConverter.ToString(nsi14).Replace("-", " ");
                    }
                }
                catch (Exception ex)
                {
                    WelbeBex.WriteLine(true, "'parseMyCustomTagData()' with msg: \r\n" + msg + " caught exception : " + ex.Message);
                }
            }
            return oTag;
        }

        /// <summary>
        /// Split tag list by CRLF and determine what format the tag list is in.  Then
        /// (with the right custom format), return a TagInfo array of TagInfo structures.
        /// </summary>
        /// <param name="customFormat">custom format for this Alien reader</param>
        /// <param name="taglist">tag list in custom format</param>
        /// <returns>array of tags</returns>
        public static TagInfo[] ParseCustomTagList(string customFormat, string taglist)
        {
            ArrayList alTags = new ArrayList();
            // Lines are separated by CRLF, and each line goes through ParseCustomTag. Lines it
            // rejects with null are dropped, and an exception from any line ends the whole call.
            string sTagList = taglist.Trim().Replace("\r\n", "\0");
            string[] astrTags = sTagList.Split(chZero);
            if (astrTags != null)
            {
                for (int i = 0; i < astrTags.Length; i++)
                {
                    TagInfo oTag = ParseCustomTag(customFormat, astrTags[i]);
                    if (oTag != null)
                    {
                        alTags.Add(oTag);
                    }
                }
            }

            TagInfo[] aTags = null;
            // Returns null rather than an empty array when no line produced a tag.
            if (alTags.Count > 0)
            {
                aTags = alTags.ToArray(typeof(TagInfo)) as TagInfo[];
            }
            return aTags;
        }

        /// <summary>
        /// Parse a custom tag into a tag structure using the '$'-delimited custom format
        /// </summary>
        /// <param name="customFormat">custom format for this Alien reader</param>
        /// <param name="tag">a tag in custom format</param>
        /// <returns>parsed tag</returns>
        public static TagInfo ParseCustomTag(string customFormat, string tag)
        {
            string sTag = tag;
            // Any text containing "no tag", in any letter case, means no tag.
            if (sTag.ToLower().IndexOf("no tag") != -1)
            {
                return null;
            }
            // NULs are removed only when the text ends with one, and then all of them are removed.
            if (sTag.EndsWith("\0"))
            {
                sTag = sTag.Replace("\0", "");
            }
            // A CRLF is appended if missing because the last token is ended by the first CRLF
            // rather than by its own delimiter.
            if (!sTag.EndsWith("\r\n"))
            {
                sTag += "\r\n";
            }

            TagInfo oTag = null;
            // customFormat must not be null. Without any '$' the format is taken as the fixed
            // comma layout; the unmodified tag, not sTag, is parsed there, and any failure becomes
            // an exception naming the format.
            if (customFormat.IndexOf("$") == -1)
            {
                try
                {
                    oTag = parseMyCustomTagData(tag);
                }
                catch
                {
                    throw new Exception("Can't parse tag: " + sTag + ".  Invalid tag custom format: " + customFormat);
                }
                return oTag;
            }

            ArrayList alDelimiters = new ArrayList();
            ArrayList alQualifiers = new ArrayList();

            // parse out the tags and their parameters (left and right delimiters)
            string[] astrChunks = customFormat.Split('$');
            // Splitting the format at '$' yields literal chunks and chunks of the form
            // "{TOKEN}delimiter". In this first pass every literal chunk is cut from the front of
            // sTag by length only, whatever its position in the format and without comparing the
            // text. A token chunk must contain '}', or Substring throws. Example: "Tag:${TAGID},
            // Ant:${TX}" gives the literal "Tag:", token TAGID with delimiter ", Ant:", and token
            // TX with an empty delimiter.
            for (int i = 0; i < astrChunks.Length; i++)
            {
                if (!astrChunks[i].StartsWith("{"))
                {
                    sTag = sTag.Substring(astrChunks[i].Length);
                }
                else
                {
                    int iClose = astrChunks[i].IndexOf("}");
                    alQualifiers.Add(astrChunks[i].Substring(1, iClose - 1));
                    alDelimiters.Add(astrChunks[i].Substring(iClose + 1));
                }
            }

            // Nothing left after the literal prefix means no tag.
            if (sTag.Trim().Length == 0)
            {
                return null;
            }

            oTag = new TagInfo();
            // Trace for the format above with "Tag:ABCD, Ant:1": after the prefix, sTag is "ABCD,
            // Ant:1\r\n". TAGID ends at ", Ant:" (index 4), giving "ABCD" and leaving "1\r\n". TX
            // is the last token, so it ends at the CRLF (index 1), giving "1", which sets both
            // TxAntenna and Antenna.
            for (int i = 0; i < alDelimiters.Count; i++)
            {

                // If the data runs out before the format does, parsing stops and the fields filled
                // so far are returned.
                if (sTag.Trim().Length == 0)
                {
                    break;
                }

                int iIndex = -1;
                string sToken = alQualifiers[i] as string;
                string sDelimiter = alDelimiters[i] as string;
                // For the last token the search is for the CRLF added above, so that token's own
                // delimiter is never looked for.
                if (i == alDelimiters.Count - 1)
                {
                    iIndex = sTag.IndexOf("\r\n");
                }
                else
                {
                    // An earlier token ends at the first occurrence of its delimiter; an empty
                    // delimiter is found at index 0 and gives that token an empty value.
                    iIndex = sTag.IndexOf(sDelimiter);
                }
                // A missing delimiter is logged and the whole tag is discarded, even if earlier
                // fields were read.
                if (iIndex < 0)
                {
                    WelbeBex.WriteLine(true, "'ParseCustomTag()' failed to parse tag: " + tag + ".\r\nText '"
                        + sDelimiter + "' not found within sTag '" + sTag + "' for token '" + sToken + "'");
                    return null;
                }

                string sTheTag = sTag.Substring(0, iIndex).Trim();
                // The consumed text runs through the delimiter, so the next token starts right
                // after it.
                sTag = sTag.Substring(iIndex + sDelimiter.Length);

                // Any token beginning with "TAGID" sets the tag ID, whatever follows in its name.
                if (sToken.StartsWith("TAGID"))
                {
                    oTag.TagID = sTheTag;
                    continue;
                }
                // Tokens not listed below still consume their part of the text, and their value is
                // dropped. Conversion failures in the cases below are swallowed and leave the
                // property unchanged.
                switch (sToken)
                {
                    // TX fills both TxAntenna and Antenna, while RX fills only RxAntenna.
                    case "TX":
                        try
                        {
                            int antNum = 0;
                            antNum = Int32.Parse(sTheTag);
                            oTag.TxAntenna = antNum;
                            oTag.Antenna = antNum;
                        }
                        catch
                        {
                        }
                        break;
                    case "RX":
                        try
                        {
                            oTag.RxAntenna = Int32.Parse(sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                    case "COUNT":
                        try
                        {
                            oTag.ReadCount = Int32.Parse(sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                    case "DATE1":
                        try
                        {
                            // DateTime.Parse only checks that the text reads as a date or time
                            // under the current culture; the raw text is stored, not the parsed
                            // value.
                            DateTime.Parse(sTheTag);
                            if (oTag.DiscoveryTime != null)
                            {
                                // DATE tokens prepend and TIME tokens append, so the result reads
                                // date first whichever token comes first in the format: a TIME1
                                // value T followed by a DATE1 value D gives "D T".
                                oTag.DiscoveryTime = sTheTag + " " + oTag.DiscoveryTime; // date first, time last : 123 12/31/01
                            }
                            else
                            {
                                oTag.DiscoveryTime = sTheTag;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "TIME1":
                        try
                        {
                            DateTime.Parse(sTheTag);
                            if (oTag.DiscoveryTime != null)
                            {
                                oTag.DiscoveryTime = oTag.DiscoveryTime + " " + sTheTag; // date first, time last : 123 12/31/01
                            }
                            else
                            {
                                oTag.DiscoveryTime = sTheTag;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "DATE2":
                        try
                        {
                            DateTime.Parse(sTheTag);
                            if (oTag.LastSeenTime != null)
                            {
                                oTag.LastSeenTime = sTheTag + " " + oTag.LastSeenTime; // date first, time last : 123 12/31/01
                            }
                            else
                            {
                                oTag.LastSeenTime = sTheTag;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "TIME2":
                        try
                        {
                            DateTime.Parse(sTheTag);
                            if (oTag.LastSeenTime != null)
                            {
                                oTag.LastSeenTime = oTag.LastSeenTime + " " + sTheTag; // date first, time last : 123 12/31/01
                            }
                            else
                            {
                                oTag.LastSeenTime = sTheTag;
                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "PROTO#":
                        // PROTO# needs exactly "0", "1" or "2"; PROTO below looks only at the last
                        // character, so "X2" maps to the G2 value.
                        switch (sTheTag)
                        {
                            case "0":
                                oTag.Protocol = RFIDProtocol.enumEPCglobalC0;
                                break;
                            case "1":
                                oTag.Protocol = RFIDProtocol.enumEPCglobalC1;
                                break;
                            case "2":
                                oTag.Protocol = RFIDProtocol.enumEPCglobalG2;
                                break;
                        }
                        break;
                    case "PROTO":
                        if (sTheTag.EndsWith("0"))
                        {
                            oTag.Protocol = RFIDProtocol.enumEPCglobalC0;
                        }
                        else if (sTheTag.EndsWith("1"))
                        {
                            oTag.Protocol = RFIDProtocol.enumEPCglobalC1;
                        }
                        else if (sTheTag.EndsWith("2"))
                        {
                            oTag.Protocol = RFIDProtocol.enumEPCglobalG2;
                        }
                        break;
                    case "IDLEN":
                    case "PCWORD":
                        if (sTheTag != null && sTheTag.Length > 0)
                        {
                            try
                            {
                                // The PC word is parsed as hex without a prefix, and NSI is its
                                // lowest nine bits printed as unpadded uppercase hex: "34A5" is
                                // 0x34A5, which masks to 0xA5 and gives "A5". This differs from
                                // the spaced bit list produced by the fixed comma layout.
                                int pcWord = Int32.Parse(sTheTag, System.Globalization.NumberStyles.HexNumber);
                                oTag.PcWord = pcWord;

                                int nsi = pcWord & 0x1FF;
                                oTag.NSI = string.Format("{0:X}", nsi);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "SPEED":
                        try
                        {
                            // SPEED, RSSI and FREQ are parsed with the current culture, so their
                            // decimal separator must match it.
                            oTag.Speed = double.Parse(sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                    case "RSSI":
                        try
                        {
                            oTag.RSSI = double.Parse(sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                    case "DIR":
                        oTag.Direction = sTheTag;
                        break;
                    case "G2DATA1":
                    case "G2DATA2":
                    case "G2DATA3":
                    case "G2DATA4":
                        try
                        {
                            // The digit after "G2DATA", minus one, gives a slot from 0 to 3 for
                            // InsertTagData.
                            oTag.InsertTagData(Int32.Parse(sToken.Substring(6) /* after "G2DATA" */) - 1, sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                    case "NAME":
                        // NAME, HOST, IP and MAC are stored as the trimmed text.
                        oTag.ReaderName = sTheTag;
                        break;
                    case "HOST":
                        oTag.HostName = sTheTag;
                        break;
                    case "IP":
                        oTag.IPAddress = sTheTag;
                        break;
                    case "MAC":
                        oTag.MAC = sTheTag;
                        break;
                    case "FREQ":
                        try
                        {
                            oTag.Frequency = float.Parse(sTheTag);
                        }
                        catch
                        {
                        }
                        break;
                }
            }
            return oTag;
        }
        #endregion


        /// <summary>
        /// Retrieve all the com ports from the registry
        /// </summary>
        /// <returns>array of com ports</returns>
        public static string[] GetRegistryComs()
        {
            Microsoft.Win32.RegistryKey oKey = Microsoft.Win32.Registry.LocalMachine;
            string[] saReturn = null;
            ArrayList rv = new ArrayList();

            // Each subkey under HKLM\Drivers\BuiltIn whose Prefix value is "COM" and whose Index
            // is nonzero adds one "COMn:" entry; for example, Prefix "COM" with Index 3 gives
            // "COM3:".
            string regBase = "Drivers\\BuiltIn";
            Microsoft.Win32.RegistryKey o = oKey.OpenSubKey(regBase, false);
            string[] keyNames = o.GetSubKeyNames();
            for (int i = 0; i < keyNames.Length; i++)
            {
                Microsoft.Win32.RegistryKey child = o.OpenSubKey(keyNames[i], false);
                string[] valueNames = child.GetValueNames();
                // The lookup sits inside a loop over the value names, so a subkey with no values
                // is never examined; Contains keeps each port once however many values a subkey
                // has.
                for (int j = 0; j < valueNames.Length; j++)
                {
                    try
                    {
                        string prefix = child.GetValue("Prefix", "") as string;
                        // An Index stored as anything other than a 32-bit integer makes the cast
                        // throw InvalidCastException, which is swallowed, and the subkey is
                        // skipped.
                        int index = (int)child.GetValue("Index", 0);
                        if (prefix == "COM" && index != 0)
                        {
                            string sPort = prefix + index.ToString() + ":";
                            if (!rv.Contains(sPort))
                            {
                                rv.Add(sPort);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                child.Close();
            }
            o.Close();
            oKey.Close();
            // ArrayList.Sort compares strings, not numbers, so "COM10:" sorts before "COM2:".
            rv.Sort();

            // Returns null, not an empty array, when no port was found.
            if (rv.Count > 0)
            {
                saReturn = rv.ToArray(typeof(String)) as String[];
            }
            return saReturn;
        }


        /// <summary>
        /// Resize a byte array
        /// </summary>
        /// <param name="orig">original array</param>
        /// <param name="newsize">new size</param>
        /// <returns>array with resized array</returns>
        internal static byte[] redim(byte[] orig, int newsize)
        {
            // Copies orig into the start of a new array; a newsize smaller than orig.Length makes
            // CopyTo throw ArgumentException, so this only grows an array. [1, 2] with newsize 4
            // gives [1, 2, 0, 0].
            byte[] sz = new byte[newsize];
            orig.CopyTo(sz, 0);
            return sz;
        }

        /// <summary>
        /// Resize a string array
        /// </summary>
        /// <param name="orig">original array</param>
        /// <param name="newsize">new size</param>
        /// <returns>array with resized array</returns>
        internal static string[] redimStrings(string[] orig, int newsize)
        {
            // Same copy for strings; the added slots are null.
            string[] sz = new string[newsize];
            orig.CopyTo(sz, 0);
            return sz;
        }

        internal static string convertBank2String(eG2Bank bank)
        {
            // Maps the four named banks to "0" through "3"; any other value yields null.
            string sval = null;
            switch (bank)
            {
                case eG2Bank.RESERVED:
                    sval = "0";
                    break;
                case eG2Bank.EPC:
                    sval = "1";
                    break;
                case eG2Bank.TID:
                    sval = "2";
                    break;
                case eG2Bank.USER:
                    sval = "3";
                    break;
            }
            return sval;
        }
	}
}
