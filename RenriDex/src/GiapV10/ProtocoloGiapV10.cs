/*
 * Deserializes an XML string into an instance of the given type with XmlSerializer. It returns
 * null for a null or empty string, and Deserialize throws InvalidOperationException on malformed
 * XML.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace RenriDex.GiapV10
{
	internal class ProtocoloGiapV10 : ProjetoBase 
	{
		internal static object LoadObject(string value, Type objType)
		{										
			XmlSerializer xmlSerializer = new XmlSerializer(objType);

            if (!String.IsNullOrEmpty(value))
            {
                TextReader textReader = new StringReader(value);
                return xmlSerializer.Deserialize(textReader);
            }

		    return null;
		}	
	}	
}
