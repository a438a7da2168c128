/*
 * Declares enums for barcode generation settings (symbology, image file format, rotation,
 * exception handling and supplemental text placement) plus an interface with checksum,
 * encodability and Code 128C array methods.
 */
using System;
using System.Collections;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RenriDex.FrameWork
{
    /// <summary>
    /// Values run from 0 to 29 with no gaps, so any int in that range casts to a named member.
    /// </summary>
    public enum BARCODE_TYPE
    {
        EAN13 =				0,
        EAN13_S2	=		1,
        EAN13_S5	=		2,
        CODE39 =			3,
        CODE93 =			4,
        UPC_A =				5,
        UPC_A_S2 =			6,
        UPC_A_S5 =			7,
        EAN8 =				8,
        EAN8_S2 =			9,
        EAN8_S5 =			10,
        UPC_E0 =			11,
        UPC_E0_S2 =			12,
        UPC_E0_S5 =			13,
        UPC_E1 =			14,
        UPC_E1_S2 =			15,
        UPC_E1_S5 =			16,
        UPC_S2 =			17,
        UPC_S5 =			18,
        CODABAR =			19,
        STD2OF5 =			20,
        INT2OF5 =			21,
        CODE11 =			22,
        CODE128A =			23,
        CODE128B =			24,
        CODE128C =			25,
        ISBN =				26,
        EAN128A =			27,
        EAN128B =			28,
        EAN128C =			29
    }

    public enum FILE_FORMAT
    {
        GIF =			0,
        BMP =			1,
        JPG =			2,
        PNG =			3
    }

    /// <summary>
    /// Each value equals its angle in degrees; R0 is declared last but has value 0, so it is also
    /// the enum's default value.
    /// </summary>
    public enum ROTATE_ANGLE
    {
        R90 = 90,
        R180 = 180,
        R270 = 270,
        R0 = 0
    }

    public enum EXCEPTION_TYPE
    {
        DEFAULT_MSG = 0,
        BLANK = 1,
        THROW_EXCEPTION = 2
    }

    public enum SUPPLEMENTAL_TEXT_STYLE
    {
        TOP = 0,
        BOTTOM = 1,
        NONE = 2
    }

    public interface BaseClassForBarCodeGeneration
    {
        string CalcularCheckSum();
        Boolean VerificaSeStringPodeSerCodificado();
        ArrayList[] GetArrayForCode128c();
    }
}
