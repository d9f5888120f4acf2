/*
 * Holds one workplace status entry. The four-argument constructor sets Id, Text, IconName and
 * IsCurrent, and leaves IsFolder, IsWorking and IsSystem false.
 */
namespace Lib
{
    public class WorkplaceStatusInfo
    {
        public int Id;
        public string Text;
        public string IconName;
        public bool IsCurrent;
        public bool IsFolder;
        public bool IsWorking;
        public bool IsSystem;

        public WorkplaceStatusInfo() {}

        public WorkplaceStatusInfo(int id, string text, string iconName, bool isCurrent)
        {
            Id = id;
            Text = text;
            IconName = iconName;
            IsCurrent = isCurrent;
        }
    }
}
