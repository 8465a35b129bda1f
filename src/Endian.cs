/*
 * Names two byte orders: big-endian and little-endian.
 */
namespace Harpocrates
{
    public enum Endian
    {
        BigEndian,
        LittleEndian
    }
}
