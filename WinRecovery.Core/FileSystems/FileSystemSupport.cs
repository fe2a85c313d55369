/*
 * Declares the three FAT variants and a small bridge that hands unaligned block-device reads, with
 * unchanged arguments, to Disk.BlockDeviceExtensions.ReadUnaligned and returns its count.
 */
namespace WinRecovery.FileSystems
{
    public enum FatType
    {
        Fat12,
        Fat16,
        Fat32
    }

    /// <summary>Dosya sistemi modüllerinin hizasız okumaları için Disk.BlockDeviceExtensions köprüsü.</summary>
    internal static class InternalBlockDeviceBridge
    {
        public static int ReadUnaligned(Core.IBlockDevice device, long offset, byte[] buffer, int count)
        {
            return Disk.BlockDeviceExtensions.ReadUnaligned(device, offset, buffer, count);
        }
    }
}
