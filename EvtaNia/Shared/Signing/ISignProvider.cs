/*
 * Signs a byte array with the certificate identified by serial number.
 */
namespace EvtaNia.Shared.Signing
{
    public interface ISignProvider
    {
        SignResult Sign(byte[] data, string certificateSerialNumber);
    }
}
