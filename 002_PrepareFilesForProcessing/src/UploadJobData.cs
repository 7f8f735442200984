/*
 * Holds settings for uploading one file. The constructor empties the string fields except Label
 * and FilePath and sets Priority to 5, the same default as Job. MaxPages stays 0, and Label,
 * FilePath and ProcessingSettings stay null.
 */
namespace PrepareFilesForProcessing.Batch
{
    public class UploadJobData
    {
        public string Ext { get; set; }
        public string SettingsName { get; set; }
        public int MaxPages { get; set; }
        public string AdditionalOutput { get; set; }
        public string Label { get; set; }
        public string FilePath { get; set; }
        public int Priority { get; set; }
        public ProcessingSettings ProcessingSettings { get; set; }
        public UploadJobData() 
        {
            this.Ext = "";
            this.SettingsName = "";
            this.AdditionalOutput = "";
            this.Priority = 5;
        }
    }
}
