/*
 * Describe registry targets: RegValueSpec names one value to delete from a key, and RegSubTreeSpec
 * names a child key whose whole tree is deleted from its parent. The caller must set every
 * property.
 */
using Microsoft.Win32;

namespace myGPBuddyCleanupTool;

class RegValueSpec
{
    
    internal RegistryKey Hive { get; set; }= null!;
    internal string KeyPath { get; set; }= null!;
    internal string ValueName { get; set; }= null!;
}

class RegSubTreeSpec
{
    internal RegistryKey Hive { get; set; }= null!;
    internal string TreePath { get; set; }= null!;
    internal string KeyName { get; set; }= null!;
}
