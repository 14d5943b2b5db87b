/*
 * Settings for writing audit log files; HasSomethingToDo treats the writer as configured exactly
 * when a directory is set.
 */
namespace IxlaNo.Configuration
{
    public class AuditLogWriterConfiguration
    {
        public string Directory { get; set; }
        public int FilesCount { get; set; }
        public int FileMaxCount { get; set; }
        public int FileMaxSeconds { get; set; }
        public AuditLogWriterMode Mode { get; set; }
        public int? DefaultPhysicalSectorSize { get; set; } 

        public bool HasSomethingToDo()
        {
            return !string.IsNullOrEmpty(this.Directory);
        }
    }
}
