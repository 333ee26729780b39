/*
 * Defines version numbers as public string constants, one class per component, with no methods and
 * no state. Each value is either a two-part number such as "2020.1", or that form followed by
 * ".*". Because these are const, C# compiles each value into every assembly that reads it, so a
 * changed value reaches a consumer only after that consumer is rebuilt.
 */
namespace Storage. CrmDataProvider. VersionControl {

    public class ActivityTools {

        public const string BuildVersion = "2020.1.*";


        public const string CoreVersion = "2015.1";


        public const string PluginCoreVersion = "2015.1";


        public const string CoreVersionATNew = "2020.11";


        public const string ConfigVersionATNew = "2020.2";


        public const string DemoFormsVersionATNew = "2020.1";


        public const string ExtensionVersionATNew = "2020.1";


        public const string BuildVersionATNew = "2020.11.*";


        public const string PluginVersion = "2020.1";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class AttachmentExtractor {

        public const string BuildVersion = "2020.19.*";


        public const string CoreVersion = "2020.19";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class DCPClient {

        /// <summary>
        /// _major is the first part of BuildVersion: "10" from "10.28.*". Change both together.
        /// </summary>
        public const string _major = "10";


        public const string BuildVersion = "10.28.*";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class DataCompression {

        public const string BuildVersion = "2020.1.*";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class DocumentsCorePack {

        public const string AutoMergeServiceVersion = "9.1.0.0";


        public const string DocumentsCorePackServerCoreVersion = "2020.2";


        public const string DocumentsCorePackServerJavaScriptVersion = "2020.1";


        public const string DocumentsCorePackServerJavaScriptInitialVersion = "1.0";


        public const string DocumentsCorePackServerConfigAllEntitiesVersion = "2020.1";


        public const string DocumentsCorePackServerAutoMergeGlobalButtonVersion = "2020.155";


        /// <summary>
        /// AutoMergeSolutionVersion, AutoMergeSolutionBuildVersion and AutoMergeSolutionPrefix all
        /// encode 2020.113. The build form adds ".*", and the prefix puts "AM_" in front and
        /// replaces the dot with an underscore, so a version change must touch all three.
        /// </summary>
        public const string AutoMergeSolutionVersion = "2020.113";


        public const string AutoMergeSolutionBuildVersion = "2020.113.*";


        public const string AutoMergeSolutionPrefix = "AM_2020_113";


        public const string AutoMergeOnlineServiceConfiguration = "2020.76.*";


        public const string AutoMergeOnlineServiceConfigurationAPI = "2020.10.*";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class GeneralSolution {

        public const string CoreVersion = "2020.49";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class GroupCalendar {

        public const string BuildVersion = "2020.7.*";


        public const string CoreVersion = "2020.2";


        public const string GroupCalendarServerWorkflowVersion = "2020.1";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class InitParameters {

        /// <summary>
        /// This is the only four-part value here, 2020.1.0.0; every other value has two parts, with
        /// ".*" added in the build forms.
        /// </summary>
        public const string CoreVersion = "2020.1.0.0";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class PowerSearch {

        public const string BuildVersion = "2020.14.*";


        public const string PluginConfigVersion = "2020.1";


        public const string PluginGlobalButtonVersion = "2020.3";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class SmartBar {

        public const string BuildVersion = "2020.9.*";


        public const string CoreVersion = "2020.9";


        public const string SmartBarServerDialogAllEntitiesVersion = "2020.1";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class StorageExplorer {

        public const string BuildVersion = "2020.1.*";


        public const string CoreVersion = "2020.1";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class TIClient {

        /// <summary>
        /// As in DCPClient, _major "10" is the first part of BuildVersion "10.9.*".
        /// </summary>
        public const string _major = "10";


        public const string BuildVersion = "10.9.*";
    }
}
namespace Storage. CrmDataProvider. VersionControl {

    public class TIServer {

        public const string BuildVersion = "2020.7.*";


        public const string CoreVersion = "2020.7";


        public const string AllEntitiesVersion = "2020.1";


        public const string OverviewVersion = "2020.1";
    }
}
