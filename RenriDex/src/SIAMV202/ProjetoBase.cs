/*
 * Declares a COM-visible base class with no generated class interface, giving subclasses a pipe
 * field separator.
 */
namespace RenriDex.SIAMV202
{
    using System;
    using System.Runtime.InteropServices;
    using SharedUtils;

    [Guid("fa7b5923-4be7-45fa-9290-ac63a6908385"), ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class ProjetoBase : IProjetoBase
    {
        protected static string csv = "|";

    }
}
