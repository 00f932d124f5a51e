/*
 * Image formats that can be named, with Unknown as zero.
 */
namespace DorreTor.Commands
{
    enum EImageFormat
    {
        Unknown = 0,

        Raw = 1,

        Vhd = 2,

        Vhdx = 3
    }
}
