/*
 * Fills the signature element of selected child nodes in an XML batch and returns the updated
 * document as a new stream. The input is loaded once into an XmlDocument. Every parent found by
 * node is scanned for children named child. Each match is read into a tpRPS to build a key string
 * with GerarChaveSP, and the text signed with the certificate becomes the InnerText of that
 * child's Assinatura element. The edited document is then written out in UTF-8.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;

using log4net;

using SharedUtils;
using nsTiplanSPV22 = RenriDex.TiplanSPV22;

namespace RenriDex.TiplanSPV22
{
    public class AssinaDocsSP : ProjetoBase
    {
        internal static MemoryStream AssinaLoteSmfSP(MemoryStream ms, string node, string child, X509Certificate2 cert)
        {
            // Log lines written inside this block carry AssinaLoteSmfSP on the log4net NDC stack,
            // and leaving the using block pops it again, even when an exception is thrown.
            using (log4net.ThreadContext.Stacks["NDC"].Push("AssinaLoteSmfSP"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);

                ArrayList listaRPS = XmlUtils.GetAllXmlNodes(doc,node);

                foreach (XmlNode rps in listaRPS)
                {
                    // The null check in the loop condition skips a null entry in listaRPS instead
                    // of reading its ChildNodes.
                    for (int x=0;rps != null && x < rps.ChildNodes.Count;x++)
                    {
                        if (rps.ChildNodes[x].Name == child)
                        {
                            Log.Debug(String.Format("Assinando nodes [{0}]. Encontrou [{1}] node...", child, x));

                            XmlNode nodeRPS = rps.ChildNodes[x];

                            // The child is signed on its own, from a UTF-8 byte copy of its outer
                            // XML, rather than from the whole document.
                            MemoryStream msAssina = new MemoryStream(ConvertUtils.StringToUTF8ByteArray(rps.ChildNodes[x].OuterXml));
                            XmlNode xmlSig = AssinaDocs.SignDoc(msAssina, cert);

                            XmlNode xmlAssina = XmlUtils.FindXmlNode(rps.ChildNodes[x], "Assinatura");
                            XmlSerializer tplSerializer = new XmlSerializer(typeof(nsTiplanSPV22.tpRPS));
                            // The element is renamed from RPS to tpRPS only in this text copy, so
                            // the root name lines up with the tpRPS type given to the serializer;
                            // the loaded document keeps its RPS element.
                            StringReader stringReader = new StringReader(nodeRPS.OuterXml.Replace("<RPS", "<tpRPS").Replace("</RPS", "</tpRPS"));
                            nsTiplanSPV22.tpRPS objInfRPS =  (nsTiplanSPV22.tpRPS) tplSerializer.Deserialize(stringReader);

                            // An absent CPFCNPJTomador goes into the key as an empty string
                            // instead of a null reference.
                            SharedUtils.GerarChaveSP obGerarChave = new SharedUtils.GerarChaveSP() {
                                InscricaoPrestador = objInfRPS.ChaveRPS.InscricaoPrestador.ToString(), 
                                SerieRPS = objInfRPS.ChaveRPS.SerieRPS, 
                                NumeroRPS = objInfRPS.ChaveRPS.NumeroRPS.ToString(),
                                DataEmissao = objInfRPS.DataEmissao, 
                                TributacaoRPS = objInfRPS.TributacaoRPS.ToString(), 
                                StatusRPS = objInfRPS.StatusRPS.ToString(),
                                ISSRetido = objInfRPS.ISSRetido, 
                                ValorServicos = objInfRPS.ValorServicos, 
                                ValorDeducoes = objInfRPS.ValorDeducoes, 
                                CodigoServico = objInfRPS.CodigoServico.ToString(),
                                CPFCNPJTomador = objInfRPS.CPFCNPJTomador != null ? objInfRPS.CPFCNPJTomador.Item :  string.Empty
                            };

                            string chaveGerada = obGerarChave.Gerar();
                            Log.Debug(String.Format("Assinatura gerada: {0}", chaveGerada));
                            // xmlAssina belongs to the loaded document, so setting its text
                            // changes doc in place, and that change is part of what is written out
                            // below.
                            xmlAssina.InnerText = AssinaDocs.AssinaTextoRSASHA1(cert, chaveGerada);
                        }
                    }
                }

                var msRetorno = new MemoryStream();
                // The writer is flushed rather than closed, because closing an XmlTextWriter also
                // closes msRetorno. The position is reset so the caller reads from the first byte.
                var xtw = new XmlTextWriter(msRetorno, Encoding.UTF8);
                doc.WriteTo(xtw);
                xtw.Flush();
                msRetorno.Position = 0;
                return msRetorno;
            }
        }
    }
}
