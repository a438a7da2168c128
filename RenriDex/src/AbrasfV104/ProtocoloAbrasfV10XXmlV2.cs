/*
 * Declares ProtocoloAbrasfV10XXmlV2, an internal class in this namespace with no members.
 */
using RenriDex;
using RenriDex.AbrasfV104;
using System.Security;
using SharedUtils;
using nsNotaCariocaV10;
using RenriDex.FrameWork;
using System.Xml.Serialization;

namespace RenriDex.AbrasfV104
{
    class ProtocoloAbrasfV10XXmlV2
    {
    }
}
