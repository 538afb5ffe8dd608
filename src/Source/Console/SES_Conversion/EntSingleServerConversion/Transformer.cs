/*
 * Converts an exported enterprise array configuration into a single-server one by editing the
 * loaded XmlDocument in place. Init must run first: it stores the document, loads the embedded
 * transform description, registers the fpc4 namespace and parses the source version, and every
 * later method reads these fields. ExecuteTransformations then validates the export, rewrites the
 * root metadata, merges the assigned enterprise policy's rules into the array policy, and walks
 * the Change nodes of the transform description in document order. Each Change whose Version is
 * not newer than the source is dispatched by its type attribute to the copy, delete, set-value,
 * append or network-reference helpers.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Runtime;
using System.IO;
using EESingleServerConversion.Properties;

namespace EESingleServerConversion
{
    class Transformer
    {
        private XmlDocument m_SrcDocument;
        /// <summary>
        /// Change description loaded from the embedded resource; it is only read through navigators
        /// and never modified.
        /// </summary>
        private XmlDocument m_TransformDocument;
        /// <summary>
        /// Built on the source document's name table; every fpc4 XPath against the source document
        /// is evaluated with it.
        /// </summary>
        private XmlNamespaceManager m_NSManager;

        public void Init(XmlDocument srcDocument, bool isVerbose)
        {
            this.m_SrcDocument = srcDocument;
            this.m_isVerbose = isVerbose;

            this.m_TransformDocument = new XmlDocument();
            this.m_TransformDocument.LoadXml(EESingleServerConversion.Properties.Resources.TransformData_xml);

            m_NSManager = new XmlNamespaceManager(this.m_SrcDocument.NameTable);
            m_NSManager.AddNamespace(Constants.NS_PREFIX, Constants.NS);

            // Splits at the first dot only, so "3.10" gives major 3 and minor 10; a value without
            // a dot leaves a single element and indexing the second throws, which Main reports as
            // an error.
            string[] versions = srcDocument.SelectSingleNode(Constants.ISA_XML_VERSION_XPATH, m_NSManager).InnerText.Split(new char[] { '.' }, 2);
            m_MajorVersion = Int32.Parse(versions[0]);
            m_MinorVersion = Int32.Parse(versions[1]);
        }

        /// <summary>
        /// Returns true only for an enterprise-edition export of major version 3 or 5, taken at the
        /// root, with exactly one array holding exactly one server; each failed check prints its
        /// reason and returns false.
        /// </summary>
        public bool ValidateSourceXML()
        {
            string edition = m_SrcDocument.SelectSingleNode(Constants.EDITION_XPATH, m_NSManager).InnerText;

            // Edition is checked only for the two known major versions; any other major passes
            // here and is rejected by the version check further down.
            if ((m_MajorVersion.ToString().Equals(Constants.EE_2004_MAJOR_VERSION) && (!edition.Equals(Constants.fpc2004IsaEnterpriseEdition))) ||
                (m_MajorVersion.ToString().Equals(Constants.EE_2006_MAJOR_VERSION) && (!edition.Equals(Constants.fpc2006IsaEnterpriseEdition))))
            {
                Console.WriteLine("Error: This tool supports files exported from Enterprise Edition only.\n");
                return false;
            }

            // Path is relative to the document node, so it behaves like the absolute /fpc4:Root
            // form.
            if (!m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:ExportItemStorageName", m_NSManager).InnerText.Equals("Array-Root"))
            {
                Console.WriteLine("Error: This tool supports files exported from the root node only.\n");
                return false;
            }

            XmlNodeList arrays = m_SrcDocument.SelectNodes("fpc4:Root/fpc4:Arrays/fpc4:Array", m_NSManager);

            if (arrays.Count != 1)
            {
                Console.WriteLine("Error: This tool supports files exported from a single array configuration only.\n");
                return false;
            }

            // Counts servers across all arrays, but the check above has already ensured there is
            // just one array.
            XmlNodeList servers = m_SrcDocument.SelectNodes("fpc4:Root/fpc4:Arrays/fpc4:Array/fpc4:Servers/fpc4:Server", m_NSManager);

            if (servers.Count != 1)
            {
                Console.WriteLine("Error: This tool supports files exported from a single server configuration only.\n");
                return false;
            }

            if (!(m_MajorVersion.ToString().Equals(Constants.EE_2004_MAJOR_VERSION) || m_MajorVersion.ToString().Equals(Constants.EE_2006_MAJOR_VERSION)))
            {
                Console.WriteLine("Error: This tool supports files exported from ISA Server 2006 and ISA Server 2004 only.\n");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rewrites the root's export metadata so the file reads as a standard-edition export of
        /// the array itself: the edition becomes the standard value for the same major version, the
        /// export class CLSID is set to a fixed value and the export storage name becomes the
        /// array's StorageName.
        /// </summary>
        private void FixRoot()
        {
            // Anything other than major 3 reaching this point is major 5, because validation has
            // run first.
            XmlNode NodeEdition = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:Edition", m_NSManager);
            if (m_MajorVersion.ToString().Equals(Constants.EE_2004_MAJOR_VERSION))
            {
                NodeEdition.InnerText = Constants.fpc2004IsaStandardEdition;
            }
            else
            {
                NodeEdition.InnerText = Constants.fpc2006IsaStandardEdition;
            }

            XmlNode itemClassClsidNode = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:ExportItemClassCLSID", m_NSManager);
            itemClassClsidNode.InnerText = "{E603489F-FA78-41CA-ADFE-EDC572C944DE}";

            XmlNode itemStorageNameNode = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:ExportItemStorageName", m_NSManager);
            // Validation guarantees a single Array, so the first match is the only one.
            itemStorageNameNode.InnerText = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:Arrays/fpc4:Array", m_NSManager).Attributes[Constants.STORAGE_NAME].Value;

            XmlNode scopeNode = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:ExportItemScope", m_NSManager);

            // The scope element is removed for major version 3 and set to FALSE_STRING for major
            // version 5.
            if (m_MajorVersion.ToString().Equals(Constants.EE_2004_MAJOR_VERSION))
            {
                XmlNode parentScopeNode = scopeNode.ParentNode;
                parentScopeNode.RemoveChild(scopeNode);
            }
            else
            {
                scopeNode.InnerText = Constants.FALSE_STRING;
            }

            if (m_MajorVersion.ToString().Equals(Constants.EE_2004_MAJOR_VERSION))
            {
                // Only major 3 files have IsaXmlVersion rewritten to SE_2004_VERSION.
                XmlNode versionNode = m_SrcDocument.SelectSingleNode("fpc4:Root/fpc4:IsaXmlVersion", m_NSManager);
                versionNode.InnerText = Constants.SE_2004_VERSION;

            }
        }

        /// <summary>
        /// A change applies when its Version attribute is at or below the source version: a lower
        /// major always qualifies, an equal major needs a minor at or below. For source 5.2,
        /// changes 3.9, 5.1 and 5.2 apply while 5.3 and 6.0 do not; parts compare as integers, so
        /// 5.10 counts as newer than 5.9.
        /// </summary>
        private bool RelevantChangeByVersion(XPathNavigator navChangeNode)
        {
            string[] versionAttribs = navChangeNode.GetAttribute(Constants.VERSION, "").Split(new char[] { '.' }, 2);
            string strMajor;
            string strMinor;
            strMajor = versionAttribs[0];
            strMinor = versionAttribs[1];

            if (Int32.Parse(strMajor) <= m_MajorVersion)
            {
                if ((Int32.Parse(strMajor) != m_MajorVersion) || (Int32.Parse(strMinor) <= m_MinorVersion))
                    return true;
            }

            return false;
        }

        private void WriteVerboseLine(string message)
        {
            if (m_isVerbose)
            {
                Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Runs the whole conversion; returns false only when validation rejects the file, while
        /// failures inside the steps surface as exceptions to the caller.
        /// </summary>
        public bool ExecuteTransformations()
        {
            if (!ValidateSourceXML())
            {
                return false;
            }

            // FixRoot and MergePolicyRules run before the Change list, so Change paths see the
            // array policy with the enterprise rules already merged in.
            FixRoot();
            WriteVerboseLine("Successfully adjusted XML root node.\n");

            MergePolicyRules();
            WriteVerboseLine("Successfully merged enterprise policy rules into the array policy rules.\n");

            XPathNavigator changesNav = m_TransformDocument.CreateNavigator();
            // Selected without the namespace manager, so only Change elements in no namespace are
            // matched in the transform data.
            XPathNodeIterator changeNodes = changesNav.Select(Constants.CHANGE_XPATH);

            foreach (XPathNavigator change in changeNodes)
            {
                if (!RelevantChangeByVersion(change))
                {
                    continue;
                }

                // A type value that no case handles is skipped without any message.
                switch (change.GetAttribute(Constants.TYPE, ""))
                {

                    case Constants.COPY_AND_REPLACE:
                        // srcPath and destPath are child elements of the Change node, read as
                        // their text.
                        string sourcePath = change.SelectSingleNode(Constants.SRC_PATH).Value;
                        string destPath = change.SelectSingleNode(Constants.DEST_PATH).Value;
                        CopyAndReplace(sourcePath, destPath);
                        WriteVerboseLine(string.Format("Completed transformation: CopyAndReplace. Source: {0}, Target: {1}.\n", sourcePath.Trim(), destPath.Trim()));
                        break;

                    case Constants.DELETE_NODES:
                        string deletePath = change.SelectSingleNode(Constants.PATH).Value;
                        DeleteNodes(deletePath);
                        WriteVerboseLine(string.Format("Completed transformation: DeleteNodes. Path: {0}.\n", deletePath.Trim()));
                        break;

                    case Constants.CHANGE_VALUES:
                        string changePath = change.SelectSingleNode(Constants.PATH).Value;
                        string newValue = change.SelectSingleNode(Constants.NEW_VALUE).Value;
                        ChangeValues(changePath, newValue);
                        WriteVerboseLine(string.Format("Completed transformation: ChangeValues. Path: {0}.\n", changePath.Trim()));
                        break;

                    case Constants.ADD_CHILDREN:
                        string parentPath = change.SelectSingleNode(Constants.PATH).Value;
                        // InnerXml keeps the markup of Content's children, so AddChildren receives
                        // an XML fragment rather than plain text.
                        string contentNode = change.SelectSingleNode(Constants.CONTENT).InnerXml;
                        AddChildren(parentPath, contentNode);
                        WriteVerboseLine(string.Format("Completed transformation: AddChildren. Path: {0}.\n", parentPath.Trim()));
                        break;

                    case Constants.MERGE_ENTERPRISE_NETWORKS_REFS:
                        MergePredefinedEnterpriseNetworksRefsToNetworks();
                        WriteVerboseLine("Completed transformation: MergePredefinedEnterpriseNetworksRefsToNetworks.\n");
                        break;
                }
            }
            return true;
        }

        private void DeleteNodes(String path)
        {
            XmlNodeList nodes = m_SrcDocument.SelectNodes(path, m_NSManager);

            // Count is taken before any removal, and going from last to first in document order
            // removes descendants before their ancestors, so every node still has its parent when
            // it is removed.
            for (int j = nodes.Count - 1; j >= 0; j--)
            {
                XmlNode node = nodes[j];
                node.ParentNode.RemoveChild(node);
            }
        }

        /// <summary>
        /// Appends the fragment to every node the path selects, so an empty selection changes
        /// nothing; AppendChild parses the string as XML, so the content must be well-formed.
        /// </summary>
        private void AddChildren(string path, string contentNode)
        {
            XPathNavigator nav = m_SrcDocument.CreateNavigator();
            XPathNodeIterator Nodes = nav.Select(path, m_NSManager);

            foreach (XPathNavigator parentNav in Nodes)
            {
                parentNav.AppendChild(contentNode);
            }
        }

        /// <summary>
        /// Copies each source node under the destination parent, matched by StorageName: a child
        /// with the same StorageName is replaced, otherwise the node is appended. Beforehand, if a
        /// child has the same Name but a different StorageName, the source node's Name gets the
        /// enterprise prefix so the two items keep distinct names.
        /// </summary>
        private void CopyAndReplace(XPathNodeIterator srcNodes, XPathNavigator navDestParent)
        {
            foreach (XPathNavigator srcNav in srcNodes)
            {

                string srcStorageName = srcNav.GetAttribute(Constants.STORAGE_NAME, "");
                XPathNavigator enterpriseNameNav = srcNav.SelectSingleNode("fpc4:Name", m_NSManager);

                if (enterpriseNameNav != null)
                {
                    // ToXPathLiteral quotes the name so that names containing apostrophes still
                    // form a valid predicate.
                    XPathNavigator destNodeName = navDestParent.SelectSingleNode("./child::node()[fpc4:Name=" + ToXPathLiteral(enterpriseNameNav.Value) + "]", m_NSManager);
                    if (destNodeName != null)
                    {
                        if (!srcStorageName.Equals(destNodeName.GetAttribute(Constants.STORAGE_NAME, "")))
                        {
                            // The prefix is written into the source node itself, so the renamed
                            // value is what gets copied below.
                            AddEnterprisePrefixToName(srcNav);
                        }
                    }
                }

                XPathNavigator destNodeStorageName = navDestParent.SelectSingleNode(Constants.CHILD_BY_GUID_XPATH + srcStorageName + "']", m_NSManager);

                if (destNodeStorageName != null)
                {
                    destNodeStorageName.ReplaceSelf(srcNav);
                }
                else
                {
                    navDestParent.AppendChild(srcNav);
                }
            }
        }

        /// <summary>
        /// Resolves both XPaths against the source document and delegates; only the first match of
        /// the destination path is used, and if it matches nothing while the source path matches
        /// something, the delegate fails with a null reference.
        /// </summary>
        private void CopyAndReplace(string sourcePath, string destinationParentPath)
        {
            XPathNavigator srcNav = m_SrcDocument.CreateNavigator();
            XPathNavigator destParentNav = m_SrcDocument.CreateNavigator();
            destParentNav = destParentNav.SelectSingleNode(destinationParentPath, m_NSManager);

            XPathNodeIterator srcNodes = srcNav.Select(sourcePath, m_NSManager);

            CopyAndReplace(srcNodes, destParentNav);
        }

        /// <summary>
        /// Every selected node gets the same value with surrounding whitespace trimmed; for an
        /// element, SetValue replaces its whole content with that text.
        /// </summary>
        private void ChangeValues(string path, string newVal)
        {
            XPathNavigator nav = m_SrcDocument.CreateNavigator();
            XPathNodeIterator nodes = nav.Select(path, m_NSManager);
            foreach (XPathNavigator n in nodes)
            {
                n.SetValue(newVal.Trim());
            }
        }

        /// <summary>
        /// XPath 1.0 string literals have no escape character, so a value with apostrophes is built
        /// with concat, each apostrophe supplied inside double quotes: it's becomes concat('it',
        /// "'", 's').
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Returns the Enterprise element's Name text, or "*" when the export carries no enterprise
        /// name.
        /// </summary>
        private string GetEnterprisePrefix()
        {
            XPathNavigator srcNav = m_SrcDocument.CreateNavigator();
            srcNav = srcNav.SelectSingleNode("/fpc4:Root/fpc4:Enterprise/fpc4:Name", m_NSManager);

            if (srcNav == null)
            {
                return "*";
            }
            
            return srcNav.Value;
        }

        /// <summary>
        /// Prepends the enterprise prefix and a space to the node's Name child, so enterprise E and
        /// rule R give "E R"; nodes without a Name child are left unchanged.
        /// </summary>
        private void AddEnterprisePrefixToName(XPathNavigator navNode)
        {
            if (navNode.Name.Equals("fpc4:Ref"))
            {
                return; // The item is a reference to another element; the name prefix was already updated for the element itself.
            }
            XPathNavigator nNodeName = navNode.SelectSingleNode("fpc4:Name", m_NSManager);
            if (nNodeName != null)
            {
                string sFirewallPolicyNameVal = GetEnterprisePrefix() + " " + nNodeName.Value;
                nNodeName.SetValue(sFirewallPolicyNameVal);
            }
           
        }

        /// <summary>
        /// Moves enterprise rules into the array policy from the largest Order key down, giving
        /// each a new Order built from ulOrder and then decrementing it. It stops at the
        /// placeholder rule, which it deletes and drops from the list, and returns the next order
        /// value; a second call then continues with the rules whose keys sort below the
        /// placeholder. Moved rules are removed from SortedEntRules, so whatever remains was never
        /// merged.
        /// </summary>
        private ulong MergeEnterpriseRules(XPathNavigator navEntPolicyRulesCollection, SortedList<string, string> SortedEntRules, XPathNavigator navArrayPolicyRulesCollection, ulong ulOrder)
        {
            for (int i = SortedEntRules.Count - 1; i >= 0; i--)
            {
                string strValue = SortedEntRules.Values[i];
                string strTempValue;
                XPathNavigator navEntPolicyRule = navEntPolicyRulesCollection.SelectSingleNode("fpc4:PolicyRule[@StorageName='" + strValue + "']", m_NSManager);
                // A rule with no Type element makes SelectSingleNode return null; the resulting
                // NullReferenceException is taken to mean the default type.
                try
                {
                    strTempValue = navEntPolicyRule.SelectSingleNode("fpc4:Type", m_NSManager).Value;
                }
                catch (System.NullReferenceException)
                {
                    strTempValue = Constants.DEFAULT_POLICY_RULE_TYPE;
                }
                //Stop at the array policy placeholder rule: it is removed and the array rules take its place.
                if (strTempValue.Equals(Constants.PolicyRuleArrayPolicyPlaceHolder))
                {
                    navEntPolicyRule.DeleteSelf();
                    SortedEntRules.RemoveAt(i);
                    return ulOrder;
                }
                strTempValue = navEntPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).Value;
                // The first eight Order characters are replaced by ulOrder in uppercase hex and
                // the rest is kept; starting from UInt32.MaxValue this gives FFFFFFFF, then
                // FFFFFFFE, so the first rule moved ranks highest. The existing Order must be at
                // least eight characters long or Substring throws.
                strTempValue = String.Format("{0:X}", ulOrder) + strTempValue.Substring(8);
                navEntPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).SetValue(strTempValue);
                if (!strValue.Equals(Constants.DEFAULT_RULE_GUID))
                {
                    AddEnterprisePrefixToName(navEntPolicyRule);
                }
                // AppendChild adds a copy under the array rules, so the original is deleted from
                // the enterprise policy afterwards to complete the move.
                navArrayPolicyRulesCollection.AppendChild(navEntPolicyRule);
                navEntPolicyRule.DeleteSelf();
                SortedEntRules.RemoveAt(i);
                ulOrder--;
            }

            return ulOrder;
        }

        /// <summary>
        /// Renumbers array rules in place, from the largest Order key down, touching only one kind
        /// per call: non-system rules when fIterateSystemRules is false, system rules when true.
        /// Each chosen rule takes the current ulOrder in its first eight Order characters and
        /// leaves the list; the other kind stays for the later call.
        /// </summary>
        private ulong MergeArrayRules(SortedList<string, string> SortedArrayRules, XPathNavigator navArrayPolicyRulesCollection, ulong ulOrder, bool fIterateSystemRules)
        {
            for (int i = SortedArrayRules.Count - 1; i >= 0; i--)
            {
                string strValue = SortedArrayRules.Values[i];
                string strTempValue;

                XPathNavigator navArrayPolicyRule = navArrayPolicyRulesCollection.SelectSingleNode("fpc4:PolicyRule[@StorageName='" + strValue + "']", m_NSManager);
                try
                {
                    // A missing System element makes SelectSingleNode return null, and the
                    // exception is taken to mean a non-system rule.
                    strTempValue = navArrayPolicyRule.SelectSingleNode(Constants.SYSTEM, m_NSManager).Value;
                }
                catch (System.NullReferenceException)
                {
                    strTempValue = Constants.DEFAULT_SYSTEM_VALUE;
                }

                // Skips the rule unless its kind matches this pass, a System value other than
                // DEFAULT_SYSTEM_VALUE meaning a system rule.
                if (!((fIterateSystemRules && !strTempValue.Equals(Constants.DEFAULT_SYSTEM_VALUE))||(!fIterateSystemRules && strTempValue.Equals(Constants.DEFAULT_SYSTEM_VALUE))))
                {
                    continue;
                }

                strTempValue = navArrayPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).Value;

                strTempValue = String.Format("{0:X}", ulOrder) + strTempValue.Substring(8);

                navArrayPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).SetValue(strTempValue);
                SortedArrayRules.RemoveAt(i);
                ulOrder--;
            }

            return ulOrder;
        }

        /// <summary>
        /// Combines the enterprise policy assigned to the single array with the array's own policy,
        /// renumbering Order from the top down in four passes: enterprise rules sorting above the
        /// placeholder, the array's non-system rules, the enterprise rules below the placeholder,
        /// then the array's system rules. With enterprise A, placeholder, B and array rules N
        /// (non-system) and S (system), the result is A, N, B, S with Order prefixes FFFFFFFF,
        /// FFFFFFFE, FFFFFFFD and FFFFFFFC.
        /// </summary>
        private void MergePolicyRules()
        {
            XPathNavigator srcNav = m_SrcDocument.CreateNavigator();

            // The array's PolicyAssignment Ref names the StorageName of the enterprise Policy
            // whose rules are merged.
            XPathNavigator nAssociatedPolicy = srcNav.SelectSingleNode("/fpc4:Root/fpc4:Arrays/fpc4:Array/fpc4:PolicyAssignment/fpc4:Ref/fpc4:Name", m_NSManager);
            string strAssociatedPolicyValue = nAssociatedPolicy.Value;
            XPathNavigator navAssociatedPolicy = srcNav.SelectSingleNode(Constants.ENTERPRISE_XPATH + "/fpc4:Policies/fpc4:Policy[@StorageName='" + strAssociatedPolicyValue + "']", m_NSManager);
            XPathNavigator navAssociatedPolicyRulesCollection = navAssociatedPolicy.SelectSingleNode("fpc4:PolicyRules", m_NSManager);

            XPathNodeIterator iEntPolicyRuleNodes = navAssociatedPolicyRulesCollection.Select("fpc4:PolicyRule", m_NSManager);

            SortedList<string, string> SortedEntRules = new SortedList<string, string>();

            foreach (XPathNavigator navEntPolicyRule in iEntPolicyRuleNodes)
            {
                string strOrderValue = navEntPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).Value;
                string strGuidValue = navEntPolicyRule.GetAttribute(Constants.STORAGE_NAME, "");
                // Keyed by the Order text and sorted by string comparison; two rules with the same
                // Order make Add throw.
                SortedEntRules.Add(strOrderValue, strGuidValue);
            }

            XPathNavigator navArrayPolicy = srcNav.SelectSingleNode("/fpc4:Root/fpc4:Arrays/fpc4:Array/fpc4:ArrayPolicy", m_NSManager);
            XPathNavigator navArrayPolicyRulesCollection = navArrayPolicy.SelectSingleNode("fpc4:PolicyRules", m_NSManager);

            XPathNodeIterator iArrayPolicyRuleNodes = navArrayPolicyRulesCollection.Select("fpc4:PolicyRule", m_NSManager);

            SortedList<string, string> SortedArrayRules = new SortedList<string, string>();

            foreach (XPathNavigator navArrayPolicyRule in iArrayPolicyRuleNodes)
            {
                string strOrderValue = navArrayPolicyRule.SelectSingleNode(Constants.ORDER, m_NSManager).Value;
                string strGuidValue = navArrayPolicyRule.GetAttribute(Constants.STORAGE_NAME, "");
                SortedArrayRules.Add(strOrderValue, strGuidValue);
            }

            // Counting starts at UInt32.MaxValue held in a ulong, so the first rule placed gets
            // FFFFFFFF and each later one gets one less.
            ulong ulOrderToSet = UInt32.MaxValue;

            ulOrderToSet = MergeEnterpriseRules(navAssociatedPolicyRulesCollection, SortedEntRules, navArrayPolicyRulesCollection, ulOrderToSet);
            ulOrderToSet = MergeArrayRules(SortedArrayRules, navArrayPolicyRulesCollection, ulOrderToSet, false);
            ulOrderToSet = MergeEnterpriseRules(navAssociatedPolicyRulesCollection, SortedEntRules, navArrayPolicyRulesCollection, ulOrderToSet);
            ulOrderToSet = MergeArrayRules(SortedArrayRules, navArrayPolicyRulesCollection, ulOrderToSet, true);


            // Leftovers are only reported and the conversion carries on; enterprise rules remain
            // when, for example, a second placeholder halts the second enterprise pass early.
            if (SortedEntRules.Count > 0)
            {
                Console.WriteLine("Error: Not all of the enterprise rules were copied to the array.\n");
            }

            if (SortedArrayRules.Count > 0)
            {
                Console.WriteLine("Error: Policy rule order may be misconfigured.\n");
            }

        }

        /// <summary>
        /// For each Refs element with StorageName EnterpriseNetworks, folds it into the sibling
        /// Refs named Networks: when there is none, a deep clone renamed Networks is appended;
        /// otherwise only the Ref children matching REF_TO_PREDEFINED_ENTERPRISE_NETWORKS are
        /// copied across by StorageName through CopyAndReplace. The EnterpriseNetworks element
        /// itself is left in place.
        /// </summary>
        public void MergePredefinedEnterpriseNetworksRefsToNetworks()
        {
            string refEnterpriseNetworksXPath = "//fpc4:Refs[@StorageName='EnterpriseNetworks']";
            XmlNodeList nodes = m_SrcDocument.SelectNodes(refEnterpriseNetworksXPath, m_NSManager);
            foreach (XmlNode refEnterpriseNetworks in nodes)
            {
                XmlNode networks = refEnterpriseNetworks.ParentNode;
                XmlNode refNetworksNode = networks.SelectSingleNode("fpc4:Refs[@StorageName='Networks']", m_NSManager);
                if (refNetworksNode == null)
                {
                    refNetworksNode = refEnterpriseNetworks.Clone();
                    refNetworksNode.Attributes[Constants.STORAGE_NAME].Value = "Networks";
                    networks.AppendChild(refNetworksNode);
                }

                else
                {
                    XPathNodeIterator refNetworkIterator = refEnterpriseNetworks.CreateNavigator().Select(Constants.REF_TO_PREDEFINED_ENTERPRISE_NETWORKS, m_NSManager);
                    CopyAndReplace(refNetworkIterator, refNetworksNode.CreateNavigator());
                }
            }
   
        }


        /// <summary>
        /// Parsed from IsaXmlVersion in Init and never updated, so validation and Change filtering
        /// use the source file's version even after FixRoot rewrites that element for major 3.
        /// </summary>
        private int m_MajorVersion = 0;
        private int m_MinorVersion = 0;
        private Boolean m_isVerbose = false;
    }
}
