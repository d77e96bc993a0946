using System.Security.Cryptography;

namespace SynoDex;

/// <summary>
/// A random id for this device and user, made once and kept through ProtectedLocalState beside the
/// other local state. The stores are keyed by it, so deleting it starts over with an exhausted day.
/// </summary>
internal static class DeviceManager
{
    internal static string GetDeviceId()
    {
        var storage = new ProtectedLocalState(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynoDex", "device.dat"), "device");
        return storage.Locked(() =>
        {
            var deviceId = storage.Read<string?>();
            if (deviceId is null)
                storage.Write(deviceId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
            return deviceId;
        });
    }
}
