// Stand-in for the enumerations of the Outlook object model (Microsoft.Office.Interop.Outlook),
// with the values Outlook gives them. Only the values that the callers use are declared.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderDeletedItems = 3,
        olFolderSentMail = 5,
        olFolderInbox = 6
    }

    public enum OlSaveAsType
    {
        olMSG = 3
    }

    public enum OlAttachmentType
    {
        olByValue = 1,
        olEmbeddeditem = 5,
        olOLE = 6
    }

    public enum OlItemType
    {
        olMailItem = 0
    }
}
