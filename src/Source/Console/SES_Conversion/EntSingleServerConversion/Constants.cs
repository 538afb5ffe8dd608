/*
 * Holds the string constants that Transformer and the transform data share: the config namespace
 * and its prefix, the version and edition values it checks and writes, the change type names and
 * the element and attribute names read from each Change node, and the XPath fragments used on the
 * exported XML. Every value is a string, so version and edition checks compare text, not numbers.
 */
using System;

namespace EESingleServerConversion
{
    class Constants
    {
        public const string NS = @"http://schemas.microsoft.com/isa/config-4";
        public const string NS_PREFIX = @"fpc4";
        public const string EE_2004_MAJOR_VERSION = @"3";
        public const string EE_2006_MAJOR_VERSION = @"5";
        public const string SE_2004_VERSION = @"1.10";
        public const string COPY_AND_REPLACE = @"CopyAndReplace";
        public const string DELETE_NODES = @"DeleteNodes";
        public const string CHANGE_VALUES = @"ChangeValues";
        public const string ADD_CHILDREN = @"AddChildren";
        public const string MERGE_ENTERPRISE_NETWORKS_REFS = @"MergePredefinedEnterpriseNetworksRefsToNetworks";
        public const string CHANGE_XPATH = @"//Change";
        public const string PATH = @"Path";
        public const string SRC_PATH = @"srcPath";
        public const string DEST_PATH = @"destPath";
        public const string NEW_VALUE = @"NewValue";
        public const string STORAGE_NAME = @"StorageName";
        public const string CHILD_BY_GUID_XPATH = @"./child::node()[@" + STORAGE_NAME + "='";
        public const string TYPE = @"type";
        /// <summary>
        /// These XPaths use the fpc4 prefix, so they resolve only through a namespace manager that
        /// maps NS_PREFIX to NS, as Transformer.Init sets up.
        /// </summary>
        public const string ISA_XML_VERSION_XPATH = @"/fpc4:Root/fpc4:IsaXmlVersion";
        public const string EDITION_XPATH = @"/fpc4:Root/fpc4:Edition";
        public const string VERSION = @"Version";
        public const string CONTENT = @"Content";
        public const string ENTERPRISE_XPATH = @"/fpc4:Root/fpc4:Enterprise";
        public const string ORDER = @"fpc4:Order";
        public const string SYSTEM = @"fpc4:System";
        /// <summary>
        /// Matches Ref children whose Name is one of four fixed values; selected relative to an
        /// EnterpriseNetworks Refs node when it is merged into an existing Networks Refs node.
        /// </summary>
        public const string REF_TO_PREDEFINED_ENTERPRISE_NETWORKS = @"fpc4:Ref[fpc4:Name=""{5ED77DCE-8110-4821-B445-008B7E6B7F6D}"" or " +
             @"fpc4:Name=""{F129EACF-778B-44FE-B339-5B752D7220A3}"" or " +
             @"fpc4:Name=""{394b94a2-36d5-4811-9db8-f0754aef4f79}"" or " +
             @"fpc4:Name=""{08e7b0e1-287a-4fbd-a33d-b13012e4bc4a}""]";
        /// <summary>
        /// A policy rule whose Type equals this value marks where the array's rules are slotted
        /// into the enterprise rule order during the merge.
        /// </summary>
        public const string PolicyRuleArrayPolicyPlaceHolder = @"256";
        /// <summary>
        /// The Enterprise values are what validation requires in the Edition element; the Standard
        /// values are what FixRoot writes in their place.
        /// </summary>
        public const string fpc2006IsaEnterpriseEdition = @"32";
        public const string fpc2006IsaStandardEdition = @"16";
        public const string fpc2004IsaEnterpriseEdition = @"81";
        public const string fpc2004IsaStandardEdition = @"80";
        /// <summary>
        /// Used when a policy rule has no Type element.
        /// </summary>
        public const string DEFAULT_POLICY_RULE_TYPE = @"0";
        /// <summary>
        /// A System value equal to this, or a missing System element, marks a rule as non-system in
        /// MergeArrayRules.
        /// </summary>
        public const string DEFAULT_SYSTEM_VALUE = @"0";
        public const string FALSE_STRING = @"0";
        /// <summary>
        /// The enterprise rule with this StorageName keeps its name during the merge; all other
        /// moved rules get the enterprise prefix.
        /// </summary>
        public const string DEFAULT_RULE_GUID = @"{4cf0f1c2-b10b-11d2-9a1d-006094eb634c}";
    }
}
