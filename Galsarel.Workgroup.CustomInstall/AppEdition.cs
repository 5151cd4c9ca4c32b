namespace Galsarel.Workgroup.CustomInstall
{
    // Note: these numbers are significant because they're stored in the license keys
    public enum AppEdition : int
    {
        Unknown = 0,

        /// <summary>
        /// Workgroup and TeamSync are the only editions the installer itself targets; the rest only
        /// come from a decoded licence key.
        /// </summary>
        Workgroup = 6,
        WorkgroupTrial = 9,
        WorkgroupNotes = 10,
        TeamSync = 11,
        WorkgroupNotesTrial = 12,
    }
}
