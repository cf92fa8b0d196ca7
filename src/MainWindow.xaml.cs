/*
 * Converts a tool palette export XML file into a new XML file in the same folder. It loads the
 * input into one shared XmlDocument, rewrites it in place and saves it under a derived output
 * name. The browse and text-change handlers fill the input and output paths. The browse handler
 * also stores the chosen folder in a small settings file in the temp folder, which the next dialog
 * opens at. OKBTN_Click runs the edits in a fixed order: swap id values, rebuild the palette set
 * element, renumber resource references, repoint image paths, rename element types, then save. Any
 * exception along the way is caught and shown, and the save is skipped.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.IO;

namespace Import2015TP_WPF
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Full path of the input file, set by the browse dialog or by typed text, and read by
        /// OKBTN_Click and GetDependencyPath.
        /// </summary>
        private string Path_2015   { get; set; }
        /// <summary>
        /// Output path built from the input's folder, its name without extension and a fixed suffix
        /// ending in .xml; it must be non-blank for OKBTN_Click to run.
        /// </summary>
        private string Path_2018   { get; set; }
        /// <summary>
        /// Folder of the palette's dependent files. Browse sets it to the input folder with a
        /// trailing backslash, but GetDependencyPath overwrites it on each conversion before
        /// ChangeImagePath reads it.
        /// </summary>
        private string DependencyPath { get; set; }

        // the path where store the user settings.
        private string UserSettings = System.IO.Path.GetTempPath() + "_zwTPPath.xml";

        /// <summary>
        /// Shared by every edit method. Each Load replaces its content, and the null resolver stops
        /// external DTDs and entities from being fetched.
        /// </summary>
        private XmlDocument xDoc = new XmlDocument { XmlResolver = null };

        // get image/mage dependPath
        private void GetDependencyPath()
        {
            // A missing DependentFilesPath element makes ele null and throws here, which
            // OKBTN_Click catches. Example: input D:\tp\a.xtp with element text a_files gives
            // D:\tp\a_files.
            XmlElement ele = xDoc.SelectSingleNode("/ToolPaletteExport/DependentFilesPath") as XmlElement;
            DependencyPath = System.IO.Path.GetDirectoryName(Path_2015) + @"\" + ele.InnerText;
        }

        // handle browse_Click event that shows a file dialog box to select file.
        private void browse_2015_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            // Null when there is no settings file or no userDir element, so the dialog then opens
            // at the C drive root.
            var lastDir = ReadPreferenceXml();
            if (string.IsNullOrWhiteSpace(lastDir))
                fileDialog.InitialDirectory = @"c:\";
            else
                fileDialog.InitialDirectory = lastDir;
            fileDialog.DefaultExt = ".xml";
            fileDialog.Filter = "(*.xtp)|*.xtp|(*.xml)|*.xml";
            // FilterIndex is one-based, so the .xtp filter is selected first.
            fileDialog.FilterIndex   = 1;
            fileDialog.RestoreDirectory = true;
            fileDialog.Multiselect   = false;
            // ShowDialog returns a nullable bool whose Value is false on cancel, which leaves
            // every path unchanged.
            if (fileDialog.ShowDialog().Value)
            {
                Path_2015 = this.textBlock_2015.Text = fileDialog.FileName;
                string dir = System.IO.Path.GetDirectoryName(fileDialog.FileName);
                string fileName = System.IO.Path.GetFileNameWithoutExtension(fileDialog.FileName);
                // Example: C:\tp\pal.xtp gives the folder C:\tp, the name pal and the fixed
                // suffix.
                Path_2018 = this.textBlock_2018.Text = dir + @"\" + fileName + @"_ZWCAD2018-2019F.xml";
                DependencyPath = dir + @"\";
                // Stores the folder so the next browse starts there, replacing the previous value.
                WritePreferenceXml(dir);
            }
        }

        // change block Tool SourceId value
        private void ChangeBlockToolSourceIdValue()
        {
            if (xDoc == null) return;
            // Only Source elements whose idValue matches one of the two listed ids change. Others
            // stay as they are, including elements without the attribute, for which GetAttribute
            // returns an empty string.
            foreach (XmlNode node in xDoc.SelectNodes("//Source"))
            {
                XmlElement ele = node as XmlElement;
                if (ele.GetAttribute("idValue") == "{31234C1F-B0B7-414F-9328-6027152F1CC8}")
                {
                    ele.SetAttribute("idValue", "{F58BCB48-14EC-4531-B401-7DE9FDE5FEFE}");
                }
                else if (ele.GetAttribute("idValue") == "{08FD3F47-F0A2-40F8-851E-7C070DF4DC83}")
                {
                    ele.SetAttribute("idValue", "{}");
                }
            }
        }

        // change StockToolRef node
        private void ChangeStockToolRefNode()
        {
            // Each pair of old ids maps to one new id, so two different inputs can end up with the
            // same value; unmatched ids stay.
            foreach (XmlNode node in xDoc.SelectNodes("//StockToolRef"))
            {
                XmlElement ele = node as XmlElement;
                string attrVal = ele.GetAttribute("idValue");
                if (attrVal == "{37F33666-234B-4BF2-819C-6FC671028E97}" ||
                         attrVal == "{C9AB9290-FC5A-458B-AEB4-BDF9BE6A5E55}")
                {
                    ele.SetAttribute("idValue", "{EC9231ED-5A17-11E7-B72E-BC5FF42AC839}");
                }
                else if (attrVal == "{9912387A-6FE1-4B44-BBBC-9933E7B8EB8A}" ||
                           attrVal == "{AF0F641B-9CCE-4474-8582-EFE0A38410FC}")
                {
                    ele.SetAttribute("idValue", "{EC923196-5A17-11E7-B72E-BC5FF42AC839}");
                }
                else if (attrVal == "{844CAD0E-E5CA-4F4B-9148-7BA89496E465}" ||
                           attrVal == "{2AE7120B-CEE4-47A5-9B50-EF9F3ADE24AC}")
                {
                    ele.SetAttribute("idValue", "{EC922FCE-5A17-11E7-B72E-BC5FF42AC839}");
                }
            }
        }

        // make convert EvnoTecPaletteSet node  change => CZdUiPaletteSet node
        private void ReplaceEvnoTecPaletteSetNode()
        {
            if (xDoc == null) return;
            // Only the first EvnoTecPaletteSet is converted; if there is none, the document is
            // left unchanged.
            XmlElement oldEle = xDoc.SelectSingleNode("//EvnoTecPaletteSet") as XmlElement;
            if (oldEle != null)
            {
                var attrs = oldEle.Attributes;
                List<string> lst = new List<string>();
                var count = attrs.Count;
                // Values are collected by position, so the new attributes below depend on the old
                // element's attribute order, not on its attribute names.
                for (int j = 0; j < count; ++j)
                {
                    XmlNode n = attrs.Item(j);
                    lst.Add(n.Value);
                    Console.Write(n.Value);
                }

                var newAttrNames = new List<string>() { "ActivePaletteIndex", "TitleBarLocation", "AutoRollup", "Name", "Style", "Opacity",  "Visible" };
                XmlElement newEle = xDoc.CreateElement("CZdUiPaletteSet");
                // The old element needs at least seven attributes; with fewer, lst[i] throws
                // ArgumentOutOfRangeException, which OKBTN_Click reports. Attributes beyond seven
                // are dropped, and the old element's children are not copied.
                for (int i = 0; i < newAttrNames.Count; i++)
                {
                    newEle.SetAttribute(newAttrNames[i], lst[i]);
                }
                
                // RolloverOpacity gets a fixed value rather than one taken from the old element.
                newEle.SetAttribute("RolloverOpacity", "100");
                // The old element must be a direct child of the first PaletteSetUI. Otherwise
                // ReplaceChild throws ArgumentException, and a missing PaletteSetUI throws
                // NullReferenceException.
                xDoc.SelectSingleNode("//PaletteSetUI").ReplaceChild(newEle, oldEle);
            }
        }

        // change shape nodes
        private void ChangeShapeNode()
        {
            // Uses the same two-to-one id mapping as ChangeStockToolRefNode, applied to the
            // idValue of ShapePackage elements.
            foreach (XmlNode node in xDoc.SelectNodes("//ShapePackage"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    string attrVal = ele.GetAttribute("idValue");
                    if (attrVal == "{EAE3FEEF-CF89-4116-B601-9B92F1276209}" ||
                          attrVal == "{4AFD3A7B-127C-468D-9DAD-D6D948BA8615}")
                    {
                        ele.SetAttribute("idValue", "{815C1399-1464-4253-A086-F76ACB94D482}");
                    }
                    else if (attrVal == "{CF07184C-7C8B-4DD6-8603-CE85F9BA41E6}" ||
                               attrVal == "{1C0B9364-5C7A-4DAC-B6B1-E9CEF007A433}")
                    {
                        ele.SetAttribute("idValue", "{C10C6D1E-C810-484f-9FF9-9A743A8C7E74}");
                    }
                }
            }
        }
        /// <summary>
        /// Points resource references at one replacement DLL. ItemName and Image entries from the
        /// first DLL only switch src. ItemName and Description entries from the catalog DLL also
        /// get their resource ids renumbered. %ProgramBtnRes% images have their resource names
        /// rewritten.
        /// </summary>
        private void ChangeResDllName()
        {
            foreach (XmlNode node in xDoc.SelectNodes("//ItemName[@src='ZwMiLTUiRes.dll']"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    ele.SetAttribute("src", "ZrxToolPaletteRes.dll");
                }
            }

            foreach (XmlNode node in xDoc.SelectNodes("//Image[@src='ZwMiLTUiRes.dll']"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    ele.SetAttribute("src", "ZrxToolPaletteRes.dll");
                }
            }

            foreach (XmlNode node in xDoc.SelectNodes("//ItemName[@src='AcTpCatalogRes.dll']|//Description[@src='AcTpCatalogRes.dll']"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    ele.SetAttribute("src", "ZrxToolPaletteRes.dll");
                    // uint.Parse throws on a missing, empty, negative or non-numeric resource
                    // attribute, and that ends the whole conversion through OKBTN_Click.
                    var resValue = uint.Parse(ele.GetAttribute("resource"));
                    uint newResValue = 0;
                    // Default offset: ids below 860 add 2352 and the rest add 2350, so 850 becomes
                    // 3202 and 860 becomes 3210.
                    if ( resValue < 860)
                    {
                        newResValue = resValue + 2352;
                    }
                    else
                    {
                        newResValue = resValue + 2350;
                    }
                    // Ids 858 and 859 keep their old resource number, although src was already
                    // switched above.
                    if (resValue == 858 || resValue == 859)
                    {
                        continue;
                    }
                    // These override the default: 876 adds 2352 to become 3228, and 878 adds 2348
                    // to become 3226.
                    if (resValue == 876 || resValue == 877)
                    {
                        newResValue = resValue + 2352;
                        ele.SetAttribute("resource", newResValue.ToString());
                    }
                    else if (resValue == 878 || resValue == 879)
                    {
                        newResValue = resValue + 2348;
                        ele.SetAttribute("resource", newResValue.ToString());
                    }
                    else
                    {
                        ele.SetAttribute("resource", newResValue.ToString());
                    }
                }
            }
            foreach (XmlNode node in xDoc.SelectNodes("//Image[@src='%ProgramBtnRes%']"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    var oldResource = ele.GetAttribute("resource");
                    if (!string.IsNullOrWhiteSpace(oldResource))
                    {
                        // Both sizes map to the same prefix, so RCDATA_32_OPEN and RCDATA_16_OPEN
                        // both become ZWRC_OPEN. The attribute is written only when something was
                        // replaced.
                        var newResource = oldResource.Replace("RCDATA_32", "ZWRC");
                        newResource = newResource.Replace("RCDATA_16", "ZWRC");
                        if (!oldResource.Equals(newResource))
                        {
                            ele.SetAttribute("resource", newResource);
                        }
                    }
                }
            }
        }

        // change all Image path according to PictureSource and depend path ( "%PathToBlockFiles%\\Image")
        private void ChangeImagePath()
        {
            // Only Image elements that carry a cx attribute are visited.
            foreach (XmlNode node in xDoc.SelectNodes("//Image[@cx]"))
            {
                XmlElement ele = node as XmlElement;
                if (ele != null)
                {
                    // set src 0
                    var imgPath = ele.GetAttribute("src");
                    // This switch works because a bare AcTpCatalogRes.dll value has no backslash,
                    // so the path rewrite below leaves it alone.
                    if (imgPath.Equals("AcTpCatalogRes.dll"))
                    {
                        ele.SetAttribute("src", "ZrxToolPaletteRes.dll");
                    }
                    // set src 1
                    int lastIndex = imgPath.LastIndexOf("\\");
                    var pictureSourceName = imgPath.Substring(lastIndex + 1);
                    var newSrc = DependencyPath + "\\Images\\" + pictureSourceName;
                    // Rewrites only when a backslash appears after the first character. Example:
                    // C:\old\pic.png with DependencyPath D:\tp\a_files becomes
                    // D:\tp\a_files\Images\pic.png.
                    if ((lastIndex > 0) && (newSrc != null))
                    {
                        ele.SetAttribute("src", newSrc);
                    }
                    // set resource name
                    var oldResource = ele.GetAttribute("resource");
                    // Same renaming as for %ProgramBtnRes% images. An image reached by both passes
                    // is unaffected by the second, because no RCDATA prefix remains.
                    if (!string.IsNullOrWhiteSpace(oldResource))
                    {
                        var newResource = oldResource.Replace("RCDATA_32", "ZWRC");
                        newResource = newResource.Replace("RCDATA_16", "ZWRC");
                        if (!oldResource.Equals(newResource))
                        {
                            ele.SetAttribute("resource", newResource);
                        }
                    }
                }
            }
        }

        // replace node
        private void ReplaceOneNode(XmlElement root, XmlElement newNode, XmlElement oldNode)
        {
            // Returns without change if any argument is null. This happens when the old element is
            // the document root, whose parent is not an element.
            if (root == null || newNode == null || oldNode == null) return;
            // set attribute
            newNode.InnerXml = oldNode.InnerXml;
            XmlAttributeCollection attrbts = oldNode.Attributes;
            var length = attrbts.Count;
            for (int i = 0; i < length; i++)
            {
                XmlAttribute attr = attrbts[i];
                // Attributes are copied by name and value, in the old element's order.
                newNode.SetAttribute(attr.Name, attr.Value);
            }
            // The new element takes the old one's place among its siblings, so the document order
            // is kept.
            root.ReplaceChild(newNode, oldNode);
        }

        // replace node with specified strNodes
        private void ReplaceAllNode(string oldNodeName, string newNodeName)
        {
            // The element name goes into the XPath unescaped, so callers must pass plain element
            // names.
            foreach (XmlNode node in xDoc.SelectNodes("//" + oldNodeName))
            {
                XmlElement oldEle = node as XmlElement;
                if (oldEle != null)
                {
                    XmlElement root = oldEle.ParentNode as XmlElement;
                    XmlElement newEle = xDoc.CreateElement(newNodeName);
                    ReplaceOneNode(root, newEle, oldEle);
                }
            }
        }

        // change A series Node to Z series node
        private void ChangeANode2ZNode()
        {
            // Each call rewrites every element with the first name into one with the second,
            // keeping its content and attributes.
            ReplaceAllNode("CAdUiPalette",         "CZdUiPalette");
            ReplaceAllNode("AcRxClassInfo",        "ZcRxClassInfo");
            ReplaceAllNode("AcCmColor",            "ZcCmColor");
            ReplaceAllNode("CAdUiPaletteSet",      "CZdUiPaletteSet");
            ReplaceAllNode("CAcTcUiToolPalette",   "CZcTcUiToolPalette");
            ReplaceAllNode("CAdUiDockControlBar",  "CZdUiDockControlBar");
            ReplaceAllNode("CAdUiPaletteSet",      "CZdUiPaletteSet");
        }

        // On OKBTN Click event
        private void OKBTN_Click(object sender, RoutedEventArgs e)
        {
            // Only blank paths are rejected here; a missing or unreadable input fails in Load and
            // is reported by the catch.
            if (string.IsNullOrWhiteSpace(Path_2015) || string.IsNullOrWhiteSpace(Path_2018))
            {
                MessageBox.Show("Path is empty!");
                return;
            }

            try
            {
                // Load replaces the previous content of the shared document, so each click
                // converts from the file on disk.
                xDoc.Load(Path_2015);

                // Must run before ChangeImagePath, which builds image paths from DependencyPath.
                GetDependencyPath();

                // doc edit enter
                ChangeBlockToolSourceIdValue();
                ChangeStockToolRefNode();
                ReplaceEvnoTecPaletteSetNode();
                ChangeShapeNode();
                ChangeResDllName();
                ChangeImagePath();
                ChangeANode2ZNode();

                // Saves to the output box text, which the path handlers always set together with
                // Path_2018.
                xDoc.Save(this.textBlock_2018.Text);
                MessageBox.Show("Convert TP to 2018/2019 format succeed!", "Info");
                
            }
            catch (Exception ex)
            {
                // Any failure in loading, editing or saving ends up here with the full exception
                // text. The file is written only if every earlier step succeeded, but the shared
                // document keeps partial edits until the next Load.
                MessageBox.Show("Convert failed!\n" + ex.ToString(), "Error Info");
                
            }
        }

        // On CancelBTN_Click event
        private void CancelBTN_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // On OnTextBoxt2015Changed event
        private void OnTextBoxt2015Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Path_2015 follows every edit of the input box, even text too short or invalid to
            // derive an output path from.
            Path_2015 = this.textBlock_2015.Text;
            // The output name is derived only once the text exceeds three characters and holds no
            // character that a path forbids, such as the quotes of a pasted "Copy as path", on which
            // the Path methods below throw; other text keeps the previous output path.
            if (Path_2015.Length > 3 && Path_2015.IndexOfAny(System.IO.Path.GetInvalidPathChars()) < 0)
            {
                string fileName = System.IO.Path.GetFileNameWithoutExtension(Path_2015);
                string dir = System.IO.Path.GetDirectoryName(Path_2015);
                // Example: C:\tp\pal.xtp gives C:\tp, pal and the fixed suffix, the same output
                // path the browse handler produces.
                Path_2018 = this.textBlock_2018.Text = dir + @"\" + fileName + @"_ZWCAD2018-2019F.xml";
            }
        }
        // read preference options, prehaps {last input directory}.
        private string ReadPreferenceXml()
        {
            string dir = null;
            // A missing file gives null. A malformed file makes Load throw, and neither this
            // method nor browse_2015_Click catches it.
            if (File.Exists(UserSettings))
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(UserSettings);
                // The first userDir element anywhere is accepted; WritePreferenceXml writes it as
                // the root.
                var ele = doc.SelectSingleNode("//userDir") as XmlElement;
                if (ele != null)
                    dir = ele.InnerText;
            }
            return dir;
        }

        // write preference options, prehaps {last input directory}.
        private void WritePreferenceXml(string dir)
        {
            // A new document is built each time, so the settings file holds only the latest
            // folder.
            var docw = new XmlDocument();
            XmlDeclaration dclr = docw.CreateXmlDeclaration("1.0", "UTF-8", null);
            docw.AppendChild(dclr);

            var rootNewEle = docw.CreateElement("userDir");
            docw.AppendChild(rootNewEle);
            rootNewEle.InnerText = dir;

            docw.Save(UserSettings);
        }
    }
}
