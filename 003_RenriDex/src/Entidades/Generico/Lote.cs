namespace RenriDex.Entidades.Generico
{
    using RenriDex.FrameWork;
    using SharedUtils;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Serialization;
}
