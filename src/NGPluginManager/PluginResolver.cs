/*
 * Finds a scanner plugin in an index XML and turns its files into in-memory objects.
 * GetScannerPluginVersion loads the index and picks the first plugin element whose model list
 * matches, and in one overload whose firmware also matches. ReadPluginVersion then streams that
 * element into a ScannerPlugInVersion that holds metadata and a map of file paths. ReadPlugin
 * takes that version and uses its scandef path to read capabilities, plugin metadata and parameter
 * definitions, returning a Scanner marked ReadFromFile or InValid. CreateObjectTree walks the
 * parameter XML recursively to build nested groups and parameters, while AddToRawParameters fills
 * two flat lookups kept as instance fields, which ReadPlugin resets before each walk and then
 * hands to the scanner.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using NGSolutionGlobals;


namespace NGPluginManager
{
    /// <summary>
    /// RawParameters and RawParameterDictionary are instance state shared by CreateObjectTree and
    /// AddToRawParameters during a ReadPlugin call, and each ReadPlugin call replaces both with new
    /// dictionaries before its walk.
    /// </summary>
    class PluginResolver
    {

        #region Public Methods
        /// <summary>
        /// Finds the first plugin element anywhere under the root whose firmware child text equals
        /// firmware and whose models child has a model element equal to model, using case-sensitive
        /// ordinal equality and exact element names. When nothing matches, First throws
        /// InvalidOperationException to the caller. A plugin element without a firmware or models
        /// child makes Element return null, and the query throws NullReferenceException.
        /// </summary>
        internal ScannerPlugInVersion GetScannerPluginVersion(string xmlpath, string model, string firmware)
        {
            XElement xdoc = XElement.Load(xmlpath);
            IEnumerable<XElement> desiredNodes =
                from d in xdoc.Descendants("plugin")
                where d.Element(PluginResolver.firmware).Value.Equals(firmware) && d.Element(models).Elements("model").Any(c => c.Value.Equals(model))
                select d;
            // When several plugin elements match, document order decides the winner, because First
            // takes the earliest one.
            XElement topNode = desiredNodes.First();

            // CreateReader hands ReadPluginVersion a reader scoped to the chosen element's
            // subtree, so sibling plugins are not read.
            return ReadPluginVersion(topNode.CreateReader());
        }
        /// <summary>
        /// Same lookup without the firmware test: the first plugin that lists the model wins
        /// whatever its firmware. With two firmware builds for one model, the earlier entry in the
        /// file is returned.
        /// </summary>
        internal ScannerPlugInVersion GetScannerPluginVersion(string xmlpath, string model)
        {
            XElement xdoc = XElement.Load(xmlpath);
            IEnumerable<XElement> desiredNodes =
                from d in xdoc.Descendants("plugin")
                where d.Element(models).Elements("model").Any(c => c.Value.Equals(model))
                select d;
            XElement topNode = desiredNodes.First();

            return ReadPluginVersion(topNode.CreateReader());
        }
        /// <summary>
        /// Builds a Scanner from a resolved version and catches every exception inside: the
        /// PluginManagerException for a missing scandef, a KeyNotFoundException when FilePaths has
        /// no Scandef entry, parse failures and missing XML nodes. Failure is reported only through
        /// scanner.State being InValid, and fields set before the failure stay in place.
        /// </summary>
        public NGSolutionGlobals.Scanner ReadPlugin (ScannerPlugInVersion pluginversion)
        {
            NGSolutionGlobals.Scanner scanner = new NGSolutionGlobals.Scanner();
            try
            {
                Dictionary<NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes, string> dict = pluginversion.FilePaths;
                string scandefpath = dict[NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Scandef];
                FileInfo fileinfo = new FileInfo(scandefpath);
                if (!fileinfo.Exists)
                {
                    throw new PluginManagerException(ExceptionType.CANT_READ_PLUGIN, PluginManagerResource.CANT_READ_PLUGIN);
                }
                // Plugin is given the directory that holds the scandef file, not the file itself.
                DirectoryInfo dirinfo = fileinfo.Directory;
                Plugin p = new Plugin(dirinfo.FullName);
                NGSolutionGlobals.CapabilityList capabilities = new NGSolutionGlobals.CapabilityList();
                scanner.Capabilities = capabilities.ReadScandef(scandefpath);
                string revtemp = string.Empty;
                scanner.Family = p.Metadata.Family;
                // Blank or whitespace-only build text leaves scanner.Plugin.Build at its default.
                // Non-numeric text makes int.Parse throw, and the whole read ends as InValid.
                revtemp = p.Metadata.Build.Trim();
                if (string.Empty != revtemp)
                {
                    scanner.Plugin.Build = int.Parse(revtemp);
                }
                scanner.Plugin.Description = p.Metadata.Description;
                scanner.Plugin.Family = p.Metadata.Family;
                scanner.Plugin.Firmware = p.Metadata.Firmware;
                // Unlike build, this value is not trimmed before the empty check, so only a truly
                // empty string skips the parse.
                if (string.Empty != p.Metadata.FirmwareNameStyleVersion)
                {
                    scanner.Plugin.FirmwareNameStyleVersion = int.Parse(p.Metadata.FirmwareNameStyleVersion);
                }
                // The file path map and the model list come from the index entry rather than from
                // the plugin's own metadata.
                scanner.Plugin.FilePaths = pluginversion.FilePaths;
                scanner.Plugin.Models = pluginversion.Models;
                scanner.Plugin.Revision = p.Metadata.Revision;
                scanner.Plugin.Name = p.Metadata.Name;
                revtemp = p.Metadata.RsmVersion.Trim();
                if (string.Empty != revtemp)
                {
                    // The fixed en-US culture makes a dot the decimal separator on any machine, so
                    // "1.5" reads as 1.5 even where the system culture uses commas.
                    scanner.Plugin.RSMVersion = double.Parse(revtemp, new CultureInfo("en-US", false));
                }

                revtemp = p.Metadata.PluginSchemaVersion.Trim();
                if (string.Empty != revtemp)
                {
                    scanner.Plugin.SchemaVersion = double.Parse(revtemp, new CultureInfo("en-US", false));
                }
                // Release type is upper-cased before matching, so "beta" maps to BETA. Any text
                // outside the five listed names, including an empty string, maps to UNKNOWN.
                string releasetype = p.Metadata.ReleaseType.ToUpper();
                switch (releasetype)
                {
                    case STANDARD:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.STANDARD;
                            break;
                        }
                    case CUSTOM:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.CUSTOM;
                            break;
                        }
                    case BETA:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.BETA;
                            break;
                        }
                    case X_CUSTOM_BETA:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.X_CUSTOM_BETA;
                            break;
                        }
                    case NONE:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.NONE;
                            break;
                        }
                    default:
                        {
                            scanner.Plugin.Type = NGSolutionGlobals.GlobalEnumerations.NGPluginTypes.UNKNOWN;
                            break;
                        }
                }

                // The scandef is loaded again as an XmlDocument for the XPath-based parameter walk
                // below.
                XmlDocument doc = new XmlDocument();
                doc.Load(fileinfo.FullName);
                // Both flat lookups are replaced before the walk because AddToRawParameters only
                // adds to them. Without this, parameters from an earlier ReadPlugin call on the
                // same instance would stay mixed in.
                RawParameters = new Dictionary<string, NGSolutionGlobals.RawParameterGroup>();
                RawParameterDictionary = new Dictionary<string, NGSolutionGlobals.ScannerParameter>();
                XmlNodeList list = doc.SelectNodes(XPathConstants.parameter_categories);
                // "root" is the starting category, title and path, so parameters outside any
                // category group are filed under the key "root", and display paths begin with
                // "root".
                List<NGSolutionGlobals.ScannerParaItem> Nodelist = CreateObjectTree(list, "root", "root", "root");
                scanner.RawParameterGroups = RawParameters;
                scanner.RawParameterDictionary = RawParameterDictionary;
                scanner.ScannerParameters = Nodelist;
                // ReadFromFile is set only after every step above succeeded; any earlier failure
                // jumps to the catch, which sets InValid instead.
                scanner.State = NGSolutionGlobals.GlobalEnumerations.ScannerObjectStates.ReadFromFile;
                
            }
            catch (Exception)
            {
                scanner.State = NGSolutionGlobals.GlobalEnumerations.ScannerObjectStates.InValid;
            }
            return scanner;
        }
        /// <summary>
        /// Fills only the capabilities of an existing version object from its scandef file. Unlike
        /// ReadPlugin, nothing is caught here: a missing file raises PluginManagerException and a
        /// missing Scandef entry raises KeyNotFoundException to the caller.
        /// </summary>
        public void FillCapabilities(ScannerPlugInVersion pluginversion) {

            Dictionary<NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes, string> dict = pluginversion.FilePaths;
            string scandefpath = dict[NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Scandef];
            FileInfo fileinfo = new FileInfo(scandefpath);
            if (!fileinfo.Exists)
            {
                throw new PluginManagerException(ExceptionType.CANT_READ_PLUGIN, PluginManagerResource.CANT_READ_PLUGIN);
            }            
            NGSolutionGlobals.CapabilityList capabilities = new NGSolutionGlobals.CapabilityList();
            pluginversion.Capabilities = capabilities.ReadScandef(scandefpath);
        }

        
        #region Raw Parameters Model
        /// <summary>
        /// Maps a category key to the group of parameters under that category; filled by
        /// AddToRawParameters during CreateObjectTree.
        /// </summary>
        Dictionary<string, NGSolutionGlobals.RawParameterGroup> RawParameters = new Dictionary<string, NGSolutionGlobals.RawParameterGroup>();
        /// <summary>
        /// Maps a parameter ID to its parameter across the whole scandef; a later parameter with an
        /// ID already present replaces the earlier one.
        /// </summary>
        Dictionary<string, NGSolutionGlobals.ScannerParameter> RawParameterDictionary = new Dictionary<string, NGSolutionGlobals.ScannerParameter>();

        /* 
         * Build The Scanner Parameter Structure and the Flat Structures
         * Since XML is a tree structure it was more intuitive to go with a recursive approach here
         */
        List<NGSolutionGlobals.ScannerParaItem> CreateObjectTree(XmlNodeList children, string category, string title, string absolutePath)
        {
            // Returns this level's items in document order. category and title are the name and
            // title of the nearest enclosing category group, and absolutePath is the parent's
            // display path; all three pass to deeper levels unchanged unless a group changes them.
            List<ScannerParaItem> ScannerParameters = new List<ScannerParaItem>();
            foreach (XmlNode child in children)
            {
                XmlElement _ele;
                try
                {
                    // A node that is not an element makes the cast throw, and the method then
                    // returns what it has so far, dropping that node and every later sibling. The
                    // XPath expressions used by callers select elements only.
                    _ele = (XmlElement)child;
                }
                catch (InvalidCastException)
                {
                    return ScannerParameters;
                }

                // Elements other than group and parameter fall through both branches and are
                // skipped.
                if (_ele.Name == "group")
                {
                    int outint = 0;
                    ScannerParaGroup ParaGroup = new ScannerParaGroup();
                    // Each SelectSingleNode here must find its node. A missing attribute or child
                    // returns null, InnerText then throws NullReferenceException, and the
                    // exception climbs to ReadPlugin, which marks the scanner InValid. Text ids
                    // that are present but not integers fall back to 0.
                    ParaGroup.ID = _ele.SelectSingleNode(XPathConstants.id).InnerText;
                    ParaGroup.Name = _ele.SelectSingleNode(XPathConstants.name).InnerText;
                    ParaGroup.UIType = _ele.SelectSingleNode(XPathConstants.ui_type).InnerText;
                    ParaGroup.Title = _ele.SelectSingleNode(XPathConstants.title).InnerText;
                    // A group's Path is its parent's path; the group's own title appears only in
                    // the paths of its children.
                    ParaGroup.Path = absolutePath;
                    ParaGroup.TitleTextID = (int.TryParse(_ele.SelectSingleNode(XPathConstants.title_text_id).InnerText, out outint) ? outint : 0);
                    ParaGroup.Description = _ele.SelectSingleNode(XPathConstants.desc).InnerText;
                    ParaGroup.DescriptionTextID = (int.TryParse(_ele.SelectSingleNode(XPathConstants.desc_text_id).InnerText, out outint) ? outint : 0);
                    // style_dict selects every attribute of the style child, so the ui-type
                    // attribute read above also lands in StyleDict under its own name.
                    foreach (XmlNode node in _ele.SelectNodes(XPathConstants.style_dict))
                    {
                        ParaGroup.StyleDict.Add(node.Name, node.InnerText);
                    }

                    NGSolutionGlobals.ScannerParaItem item = new ScannerParaItem();
                    item.Item = ParaGroup;
                    item.ItemType = NGSolutionGlobals.GlobalEnumerations.NGItemTypes.GROUP;
                    // The group is listed before its children are built, so output order follows
                    // the XML; ParaGroup.Items is set on the same object afterwards.
                    ScannerParameters.Add(item);

                    // Only group and parameter children recurse; title, desc, style and any other
                    // children are excluded by the filter.
                    XmlNodeList NextLevelNodes = child.SelectNodes("child::*[self::group or self::parameter]");
                    // A group whose ui-type is "category" (in any case) starts a new category for
                    // everything below it and adds nothing to the path. Any other group keeps the
                    // inherited category and, if it has group or parameter children, appends two
                    // backslashes and its title. Example: from path "root", a "page" group titled
                    // "Decoding" with children passes "root", two backslashes, "Decoding" to them,
                    // while a category group titled "Symbologies" passes "root" on unchanged.
                    ParaGroup.Items = CreateObjectTree(NextLevelNodes, ParaGroup.UIType.ToLower() == "category" ? ParaGroup.Name : category,
                        ParaGroup.UIType.ToLower() == "category" ? ParaGroup.Title : title,
                        absolutePath + (NextLevelNodes.Count > 0 && ParaGroup.UIType.ToLower() != "category" ? "\\\\" + ParaGroup.Title : ""));
                    
                }
                else if (_ele.Name == "parameter")
                {
                    int outint = 0;
                    ScannerParameter Parameter = new ScannerParameter();
                    NGSolutionGlobals.ScannerParaItem item = new ScannerParaItem();
                    item.Item = Parameter;
                    item.ItemType = NGSolutionGlobals.GlobalEnumerations.NGItemTypes.SINGLE;
                    // The item is listed at once, but the flat lookups receive the parameter only
                    // at the end of this branch, after every field below has been read.
                    ScannerParameters.Add(item);
                    Parameter.ID = _ele.SelectSingleNode(XPathConstants.id).InnerText;
                    Parameter.Name = _ele.SelectSingleNode(XPathConstants.name).InnerText;
                    Parameter.AbsolutePath = absolutePath;
                    Parameter.Permission = _ele.SelectSingleNode(XPathConstants.permission).InnerText;
                    Parameter.ValueType = _ele.SelectSingleNode(XPathConstants.value_type).InnerText;
                    // ui-type is upper-cased so the checks below against TEXT, DEFAULT and RANGE
                    // ignore its case in the XML.
                    Parameter.UIType = _ele.SelectSingleNode(XPathConstants.ui_type).InnerText.ToUpper();
                    Parameter.Title = _ele.SelectSingleNode(XPathConstants.title).InnerText;
                    Parameter.TitleTextID = (int.TryParse(_ele.SelectSingleNode(XPathConstants.title_text_id).InnerText, out outint) ? outint : 0);
                    Parameter.Description = _ele.SelectSingleNode(XPathConstants.desc).InnerText;
                    Parameter.DescriptionTextID = (int.TryParse(_ele.SelectSingleNode(XPathConstants.desc_text_id).InnerText, out outint) ? outint : 0);
                    Parameter.DefaultValue = new ScannerParaValue();
                    Parameter.DefaultValue.Value = _ele.SelectSingleNode(XPathConstants.default_value).InnerText;
                    Parameter.DefaultValue.Caption = "";
                    // The current value is a separate ScannerParaValue that starts with the
                    // default's text, so assigning to it later leaves the default untouched.
                    Parameter.CurrentValue = new ScannerParaValue();
                    Parameter.CurrentValue.Caption = "";
                    Parameter.CurrentValue.Value = Parameter.DefaultValue.Value;
                    Parameter.DataType = _ele.SelectSingleNode(XPathConstants.data_type).InnerText;
                    foreach (XmlNode node in _ele.SelectNodes(XPathConstants.style_dict))
                    {
                        Parameter.StyleDict.Add(node.Name, node.InnerText);
                    }

                    // The data type comes from the options element's data-type attribute. It
                    // selects one of three readers, matched case-sensitively: STRING, RANGE, or an
                    // option list for any other value.
                    if (Parameter.DataType == "STRING")
                    {
                        // If the validation or info node is missing, the NullReferenceException is
                        // swallowed here and the remaining statements are skipped. For example,
                        // with no validation node, InlineInfo stays unset and ui-type is not
                        // coerced.
                        try
                        {
                            Parameter.RegExValidatorString = _ele.SelectSingleNode(XPathConstants.reg_ex).InnerText;
                            Parameter.InlineInfo = _ele.SelectSingleNode(XPathConstants.info).InnerText;
                            // A STRING parameter keeps TEXT or DEFAULT as its ui-type; anything
                            // else, such as COMBO, becomes TEXT.
                            if ((Parameter.UIType != "TEXT") && (Parameter.UIType != "DEFAULT"))
                            {
                                Parameter.UIType = "TEXT";
                            }
                        }
                        catch
                        {
                            // NOT FATAL
                        }
                    }
                    else if (Parameter.DataType == "RANGE")
                    {
                        // Max, min and step fall back to 0 when their value attribute is not an
                        // integer. A missing max, min, stepper or measurement node throws, and
                        // nothing here catches it. RANGE parameters always end with ui-type RANGE.
                        Parameter.SpinnerMax = (int.TryParse(_ele.SelectSingleNode(XPathConstants.spin_max).InnerText, out outint) ? outint : 0);
                        Parameter.SpinnerMin = (int.TryParse(_ele.SelectSingleNode(XPathConstants.spin_min).InnerText, out outint) ? outint : 0);
                        Parameter.SpinnerStep = (int.TryParse(_ele.SelectSingleNode(XPathConstants.spin_step).InnerText, out outint) ? outint : 0);
                        Parameter.InlineInfo = _ele.SelectSingleNode(XPathConstants.spin_measure).InnerText;
                        if (Parameter.UIType != "RANGE")
                        {
                            Parameter.UIType = "RANGE";
                        }
                    }
                    else
                    {
                        // Enumerating the options node walks its child nodes. Each child must
                        // carry a value attribute and a caption child with a text-id attribute, or
                        // the walk throws. With no options element, the foreach runs on null and
                        // throws.
                        foreach (XmlNode node in _ele.SelectSingleNode(XPathConstants.options))
                        {
                            outint = 0;
                            ScannerParaValue Value = new ScannerParaValue();
                            Value.Value = node.SelectSingleNode(XPathConstants.value).InnerText;
                            Value.Caption = node.SelectSingleNode(XPathConstants.caption).InnerText;
                            Value.CaptionTextID = (int.TryParse(node.SelectSingleNode(XPathConstants.caption_text_id).InnerText, out outint) ? outint : 0);
                            // The option whose value equals the default gives both the default and
                            // current values its caption and text id. Example: default-value "1"
                            // with options 0 "Disable" and 1 "Enable" leaves both captions as
                            // "Enable"; with no matching option both captions stay empty.
                            if (Value.Value == Parameter.CurrentValue.Value)
                            {
                                Parameter.DefaultValue.Caption = Value.Caption;
                                Parameter.DefaultValue.CaptionTextID = Value.CaptionTextID;
                                Parameter.CurrentValue.Caption = Parameter.DefaultValue.Caption;
                                Parameter.CurrentValue.CaptionTextID = Parameter.DefaultValue.CaptionTextID;
                            }
                            if (node.SelectSingleNode(XPathConstants.dependent_group) != null)
                            {
                                // An option that contains group elements gets a dependent group
                                // built by the same recursion. It inherits the category and title
                                // and extends the path with two backslashes and the parameter
                                // title. Only the first resulting item is kept, cast to a group,
                                // and parameters inside it are still registered in the flat
                                // lookups by the nested call.
                                Value.DependentGroup = (ScannerParaGroup)CreateObjectTree(node.SelectNodes("child::group/self::*[self::group or self::parameter]"), category, title, absolutePath + "\\\\" + Parameter.Title)[0].Item;
                            }
                            // Options are keyed by value, so two options with the same value make
                            // Add throw ArgumentException, which fails the whole ReadPlugin.
                            Parameter.ParaValues.Add(Value.Value, Value);
                        }
                    }

                    // The parameter is registered under the category in effect at this depth. A
                    // parameter nested in several non-category groups is therefore filed under the
                    // nearest enclosing category group, or under "root" when there is none.
                    AddToRawParameters(Parameter, category, title);
                }
            }
            return ScannerParameters;
        }

        /// <summary>
        /// Creates the category's group on first use, with the title seen at that moment. It then
        /// links the parameter back to that group and appends it to the group's Parameters.
        /// </summary>
        private void AddToRawParameters(NGSolutionGlobals.ScannerParameter parameter, string category, string title)
        {
            if (!RawParameters.ContainsKey(category))
            {
                RawParameters.Add(category, new NGSolutionGlobals.RawParameterGroup(category, title));
            }
            parameter.ScannerParameterGroup = RawParameters[category];
            RawParameters[category].Parameters.Add(parameter);
            // Remove then Add lets a repeated parameter ID overwrite the earlier entry instead of
            // throwing as a plain Add would.
            if (RawParameterDictionary.ContainsKey(parameter.ID))
            {
                RawParameterDictionary.Remove(parameter.ID);
            }
            RawParameterDictionary.Add(parameter.ID, parameter);
        }

        #endregion

        #region private Methods

        /// <summary>
        /// Streams one plugin element into a ScannerPlugInVersion. Each non-empty child element
        /// named in the constants below, matched after lower-casing, sets a field or adds a file
        /// path; unknown and empty elements are skipped. Nothing is caught here, so parse errors
        /// and repeated file-path elements throw to the caller of GetScannerPluginVersion.
        /// </summary>
        private ScannerPlugInVersion ReadPluginVersion (XmlReader reader)
        {
            ScannerPlugInVersion version = new ScannerPlugInVersion();
            Dictionary<NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes, string> pathDict = new Dictionary<NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes, string>();
            // FilePaths gets a fresh dictionary up front so the path cases below can add to it. A
            // file kind with no element gets no key, and ReadPlugin's lookup of Scandef then
            // throws.
            version.FilePaths = pathDict;

            // ReadElementString moves on to the next node itself, so the reader is moved only when
            // nothing was read; the plugin element and models hold child elements
            bool read = reader.Read();
            // Empty elements such as <build/> are passed over, leaving their field at its default.
            // The plugin element itself is also passed over so the loop moves on into its
            // children.
            do
            {
                if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement && "plugin" != reader.Name)
                {
                    string type = reader.Name.ToLower();
                    // ReadElementString requires text-only content, so a metadata element with
                    // child elements throws XmlException. models is not read this way; it goes to
                    // the subtree reader below.
                    string data = type == models ? null : reader.ReadElementString();
                    
                    switch (type)
                    {
                        case build:
                            {
                                // build must be an integer, while the rsm-version case below
                                // tolerates bad text.
                                version.Build = int.Parse(data);
                                break;
                            }
                        case description:
                            {
                                version.Description = data;
                                break;
                            }
                        case family:
                            {
                                version.Family = data;
                                break;
                            }
                        case firmware:
                            {
                                version.Firmware = data;
                                break;
                            }
                        case firmwarenamingstyle:
                            {
                                // Trimmed before parsing; non-numeric text throws FormatException.
                                version.FirmwareNameStyleVersion = int.Parse(data.Trim());
                                break;
                            }
                        case name:
                            {
                                version.Name = data;
                                break;
                            }
                        case revision:
                            {
                                version.Revision = data;
                                break;
                            }
                        case pluginschemaversion:
                            {
                                // Parsed with the en-US culture so a dot is the decimal separator.
                                version.SchemaVersion = double.Parse(data.Trim(), new CultureInfo("en-US", false));
                                break;
                            }
                        case metafilepath:
                            {
                                // Each file kind may appear once; a second element of the same
                                // kind makes Add throw ArgumentException.
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.MetaData, data);
                                break;
                            }
                        case scannerdef:
                            {
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Scandef, data);
                                break;
                            }
                        case scannerplg:
                            {
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Scanplg, data);
                                break;
                            }
                        case scannerimage:
                            {
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Image, data);
                                break;
                            }
                        case firmwarefile:
                            {
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.Firmware, data);
                                break;
                            }
                        case releasenotes:
                            {
                                version.FilePaths.Add(NGSolutionGlobals.GlobalEnumerations.ScannerPluginFileTypes.ReleaseNotes, data);
                                break;
                            }
                        case rsmversion:
                            {
                                double temp = 0.0;
                                // Any number style in en-US format is accepted. Text that still
                                // fails to parse leaves RSMVersion at 0.0 instead of throwing.
                                double.TryParse(data, System.Globalization.NumberStyles.Any, new CultureInfo("en-US", false), out temp);
                                version.RSMVersion = temp;
                                break;
                            }
                        case models:
                            {
                                // The subtree reader is limited to the models element. Each model
                                // element's text is added to Models and any other node is skipped
                                // with Read, so the inner loop ends when models ends.
                                XmlReader inner = reader.ReadSubtree();
                                bool readinner = inner.Read();
                                do
                                {
                                    if (inner.NodeType == XmlNodeType.Element && "model" == inner.Name)
                                    {
                                        version.Models.Add(inner.ReadElementString());
                                    }
                                    else
                                    {
                                        readinner = inner.Read();
                                    }
                                }
                                while (readinner);
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
                else
                {
                    read = reader.Read();
                }
            }
            while (read);

            return version;
        }
        #endregion

        #region Constants

        /// <summary>
        /// XPath expressions are evaluated relative to a group, parameter or option node, except
        /// parameter_categories, which is relative to the document. Attribute paths yield attribute
        /// nodes whose InnerText is the attribute value.
        /// </summary>
        private static class XPathConstants
        {
            // FOR DEFINITION STRINGS
            public const string parameter_categories = "child::scanner-def/child::parameter-categories/child::*";
            public const string title = "child::title";
            public const string title_text_id = "child::title/attribute::text-id";
            public const string desc = "child::desc";
            public const string desc_text_id = "child::desc/attribute::text-id";
            public const string ui_type = "child::style/attribute::ui-type";
            /// <summary>
            /// Selects every attribute of the style child, ui-type included.
            /// </summary>
            public const string style_dict = "child::style/attribute::*";
            public const string id = "attribute::id";
            public const string name = "attribute::name";
            public const string value_type = "attribute::value-type";
            public const string permission = "attribute::permission";
            public const string default_value = "child::default-value";
            public const string data_type = "child::options/attribute::data-type";
            public const string caption = "child::caption";
            public const string caption_text_id = "child::caption/attribute::text-id";
            public const string sequence = "attribute::sequence";
            public const string value = "attribute::value";
            public const string options = "child::options";
            /// <summary>
            /// Any group child of an option marks that option as having a dependent group.
            /// </summary>
            public const string dependent_group = "child::group";
            public const string spin_max = "child::options/child::max/attribute::value";
            public const string spin_min = "child::options/child::min/attribute::value";
            public const string spin_step = "child::options/child::stepper/attribute::value";
            public const string spin_measure = "child::options/child::measurement/attribute::value";
            public const string info = "child::options/child::info/attribute::value";
            public const string reg_ex = "child::options/child::validation/attribute::value";
        }
        #endregion
        private ScannerPlugIn plugin;

        public ScannerPlugIn Plugin
        {
            get { return plugin; }
            set { plugin = value; }
        }

        private string pluginpath;

        public string PluginPath
        {
            get { return pluginpath; }
            set { pluginpath = value; }
        }

        private const string CAP_PROGRAMMING = "cap-programming";
        private const string CAP_BARCODE_DECODING = "cap-barcode-decoding";
        private const string CAP_FORMATTING = "cap-formatting";
        private const string CAP_IMAGING = "cap-imaging";
        /// <summary>
        /// Release-type names, compared against the upper-cased ReleaseType from the plugin
        /// metadata.
        /// </summary>
        private const string STANDARD = "STANDARD";
        private const string CUSTOM = "CUSTOM";
        private const string BETA = "BETA";
        private const string X_CUSTOM_BETA = "X_CUSTOM_BETA";
        private const string NONE = "NONE";
        /// <summary>
        /// Element names of the index's plugin entries, kept lower-case because ReadPluginVersion
        /// lower-cases names before matching. firmware and models are also used as exact names in
        /// the LINQ queries.
        /// </summary>
        private const string build = "build";
        private const string description = "description";
        private const string family = "family";
        private const string firmware = "firmware";
        private const string firmwarenamingstyle = "firmware-naming-style";
        private const string name = "name";
        private const string revision = "revision";
        private const string pluginschemaversion = "plugin-schema-version";
        private const string metafilepath = "metafilepath";
        private const string scannerdef = "scannerdef";
        private const string scannerplg = "scannerplg";
        private const string scannerimage = "scannerimage";
        private const string firmwarefile = "firmwarefile";
        private const string releasenotes = "releasenotes";
        private const string models = "models";
        private const string rsmversion = "rsm-version";

        #endregion
    }
}
