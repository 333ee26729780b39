/*
 * Numeric product codes shared across parallel enums. eProduct, eProductDisplayName and
 * eProductAbbreviation give matching names the same value in 0 to 18 plus 99 and 100, so a cast
 * between them keeps the code. eLicenseNames spans the same range without 10, 98 and 99, and
 * eProductDefaultPort holds port numbers rather than codes. eProductSubType and eProductType are
 * separate small classifications.
 */
namespace Storage.CrmDataProvider.Titan.Settings
{
  /// <summary>
  /// There is no member 10, so casting 10 to this enum gives an unnamed value whose ToString is
  /// "10".
  /// </summary>
  public enum eLicenseNames
  {
    TAPIThree = 0 ,
    WordMailMergeThree = 1 ,
    EmailSignatureThree = 2 ,
    GroupCalendarThree = 3 ,
    PowerSearchThree = 4 ,

    AutoMergeThree = 5 ,
    ReadOnlySnapIn = 6 ,

    FetchGenerator = 7 ,
    AlertsFour = 8 ,
    DashboardFour = 9 ,

    RecordCounterFive = 11 ,
    AccountingFive = 12 ,
    AttachmentExtractorFive = 13 ,

    SPSecuritySeven = 14,
    DataCompressionSeven = 15,

    StorageExplorerNine = 16,
    GlobalSettingsNine = 17,
    FileBrowserNine = 18,
    Undefined = 100 ,
  }
  public enum eProduct
  {
    TelephoneIntegration = 0 ,
    DocumentsCorePack = 1 ,
    ActivityTools = 2 ,
    GroupCalendar = 3 ,
    PowerSearch = 4  ,

    AutoMerge = 5 ,
    ReadOnlySnapIn = 6 ,

    FetchGenerator = 7 ,
    Alerts = 8 ,
    DashBoard = 9 ,

    Plugin = 10 ,
    SmartBar = 11 ,
    Accounting = 12 ,
    AttachmentExtractor = 13 ,

    SPSecurity = 14,
    DataCompression = 15,

    StorageExplorer = 16,
    GlobalSettings = 17,
    FileBrowser = 18,

    /// <summary>
    /// 98 and 99 lie outside the contiguous 0 to 18 block, so a range test over 0 to 18 excludes
    /// them.
    /// </summary>
    Utilities = 98,
    LicensePortal = 99 ,
    Undefined = 100 }

  /// <summary>
  /// Only the positive values, 5556 to 5561, fall in the TCP port range. Negative entries can't be
  /// used as ports and don't mirror the product codes: AutoMerge is -2 here while its product code
  /// is 5.
  /// </summary>
  public enum eProductDefaultPort
  {
    TelephoneIntegration = -1 ,
    DocumentsCorePack = 5556 ,
    ActivityTools = 5557 ,
    GroupCalendar = 5558 ,
    PowerSearch = 5559 ,
    AutoMerge = -2 ,
    ReadOnlySnapIn = -3 ,
    FetchGenerator = -4 ,
    Alerts = 5560 ,
    Dashboard = 5561 ,
    Plugin = -5 ,
    SmartBar = -6 ,
    Accounting = -7 ,
    AttachmentExtractor = -13 ,

    SPSecurity = -14,
    DataCompression = -15,

    StorageExplorer = -16,
    GlobalSettings = -17,
    FileBrowser = -18,

    Utilities = -98 ,
    LicensePortal = -99 ,
    Undefined = -6 }

  public enum eProductDisplayName
  {
    TelephoneIntegration = 0 ,
    DocumentsCorePack = 1 ,
    ActivityTools = 2 ,
    GroupCalendar = 3 ,
    PowerSearch = 4 ,
    AutoMerge = 5 ,
    ReadOnlySnapIn = 6 ,
    FetchGenerator = 7 ,
    Alerts = 8 ,
    Dashboard = 9 ,
    Plugin = 10 ,
    SmartBar = 11 ,
    Accounting = 12 ,
    AttachmentExtractor = 13 ,
    SPSecurity = 14 ,
    DataCompression = 15,
    StorageExplorer = 16,
    GlobalSettings = 17,
    FileBrowser = 18,
    Utilities = 98 ,
    LicensePortal = 99 ,
    Undefined = 100 }

  public enum eProductSubType
  {
      light = 0 , hosted = 1 , live = 2 , undefined = 100 }

  public enum eProductType
    {
        client = 0 , standAloneClient = 1 , server = 2 }

  public enum eProductAbbreviation
  {
    TI = 0 ,
      DCP = 1 ,
      AT = 2 ,
      GC = 3 ,
      PS = 4  ,
      AM = 5 ,
      ReadOnlySnapIn = 6 ,
      FG = 7 ,
      AL = 8 ,
      DB = 9 ,
      Plugin = 10 ,
      SB = 11 ,
      ACC = 12 ,
      AE = 13 ,

      SPS = 14,
      DC = 15,
      SX = 16,
      GS = 17,
      FB = 18,

      /// <summary>
      /// No member here carries 98, so eProduct.Utilities cast to this enum has no name.
      /// </summary>
      LP = 99 , Undefined = 100 }


}
