// Part of the stand-in for the municipalities' NFS-e web services (see ServidorServicoMunicipal.cs):
// the one in-memory store that every provider handler shares. A lote gets a protocol, each RPS in it
// an NFS-e number; queries read from here, cancelling and substituting change what is kept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ServicoMunicipal
{
    public class Nota
    {
        public string Provedor;
        public long Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string Cnpj;
        public string InscricaoMunicipal;
        public string RpsNumero;
        public string RpsSerie;
        public string RpsTipo;
        public string Protocolo;
        /// <summary>The RPS as the client sent it (its InfRps / InfDeclaracaoPrestacaoServico, or the provider's own form).</summary>
        public XElement Rps;
        public DateTime? DataCancelamento;
        public string CodigoCancelamento;
        public long? NfseSubstituida;
        public long? NfseSubstituidora;
        public string OutrasInformacoes;
        public bool Cancelada { get { return DataCancelamento.HasValue; } }
    }

    public class Lote
    {
        public string Provedor;
        public string Protocolo;
        public string NumeroLote;
        public DateTime DataRecebimento;
        public string Cnpj;
        public string InscricaoMunicipal;
        public List<Nota> Notas = new List<Nota>();
    }

    /// <summary>A received RPS, before it becomes an NFS-e.</summary>
    public class RpsRecebido
    {
        public string Numero;
        public string Serie;
        public string Tipo;
        public XElement Conteudo;
        public long? NfseSubstituida;
    }

    public class Armazem
    {
        private readonly object trava = new object();
        private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();
        private readonly List<Nota> notas = new List<Nota>();
        private long ultimoNumero;
        private long ultimoProtocolo;
        private readonly Random aleatorio = new Random();

        public Lote ReceberLote(string provedor, string numeroLote, string cnpj, string inscricao, IEnumerable<RpsRecebido> rpss)
        {
            lock (trava)
            {
                var lote = new Lote
                {
                    Provedor = provedor,
                    Protocolo = (++ultimoProtocolo + 100000).ToString() + DateTime.Now.ToString("HHmmss"),
                    NumeroLote = string.IsNullOrEmpty(numeroLote) ? ultimoProtocolo.ToString() : numeroLote,
                    DataRecebimento = DateTime.Now,
                    Cnpj = cnpj,
                    InscricaoMunicipal = inscricao
                };
                foreach (var rps in rpss)
                    lote.Notas.Add(Emitir(provedor, cnpj, inscricao, rps, lote.Protocolo));
                lotes[lote.Protocolo] = lote;
                return lote;
            }
        }

        private Nota Emitir(string provedor, string cnpj, string inscricao, RpsRecebido rps, string protocolo)
        {
            var nota = new Nota
            {
                Provedor = provedor,
                Numero = ++ultimoNumero,
                CodigoVerificacao = aleatorio.Next(0x10000000, int.MaxValue).ToString("X8"),
                DataEmissao = DateTime.Now,
                Cnpj = cnpj,
                InscricaoMunicipal = inscricao,
                RpsNumero = rps.Numero,
                RpsSerie = rps.Serie,
                RpsTipo = string.IsNullOrEmpty(rps.Tipo) ? "1" : rps.Tipo,
                Rps = rps.Conteudo,
                Protocolo = protocolo,
                NfseSubstituida = rps.NfseSubstituida
            };
            notas.Add(nota);
            return nota;
        }

        public Lote BuscarLote(string provedor, string protocolo)
        {
            lock (trava)
            {
                Lote lote;
                if (protocolo == null || !lotes.TryGetValue(protocolo.Trim(), out lote) || lote.Provedor != provedor)
                    return null;
                return lote;
            }
        }

        public Lote BuscarLotePorNumero(string provedor, string cnpj, string numeroLote)
        {
            lock (trava)
            {
                return lotes.Values.LastOrDefault(l => l.Provedor == provedor && Igual(l.NumeroLote, numeroLote)
                                                       && (string.IsNullOrEmpty(cnpj) || Igual(l.Cnpj, cnpj)));
            }
        }

        public Nota BuscarPorRps(string provedor, string numero, string serie)
        {
            lock (trava)
            {
                return notas.LastOrDefault(n => n.Provedor == provedor && Igual(n.RpsNumero, numero)
                                                && (string.IsNullOrEmpty(serie) || string.Equals((n.RpsSerie ?? "").Trim(), serie.Trim(), StringComparison.OrdinalIgnoreCase)));
            }
        }

        public Nota BuscarNota(string provedor, string numero)
        {
            long n;
            if (numero == null || !long.TryParse(numero.Trim(), out n))
                return null;
            lock (trava)
            {
                return notas.FirstOrDefault(x => x.Provedor == provedor && x.Numero == n);
            }
        }

        public List<Nota> Notas(string provedor, string cnpj)
        {
            lock (trava)
            {
                return notas.Where(n => n.Provedor == provedor && (string.IsNullOrEmpty(cnpj) || Igual(n.Cnpj, cnpj))).ToList();
            }
        }

        /// <summary>Marks the NFS-e cancelled; null when the number is unknown, the note itself when already cancelled (Cancelada tells).</summary>
        public Nota Cancelar(string provedor, string numero, string codigo)
        {
            var nota = BuscarNota(provedor, numero);
            if (nota == null)
                return null;
            lock (trava)
            {
                if (!nota.Cancelada)
                {
                    nota.DataCancelamento = DateTime.Now;
                    nota.CodigoCancelamento = codigo;
                }
                return nota;
            }
        }

        /// <summary>Cancels the note and issues the RPS in its place; null when the note is unknown or already cancelled.</summary>
        public Nota Substituir(string provedor, string numero, string codigo, RpsRecebido rps)
        {
            var antiga = BuscarNota(provedor, numero);
            if (antiga == null || antiga.Cancelada)
                return null;
            lock (trava)
            {
                antiga.DataCancelamento = DateTime.Now;
                antiga.CodigoCancelamento = codigo;
                rps.NfseSubstituida = antiga.Numero;
                var nova = Emitir(provedor, antiga.Cnpj, antiga.InscricaoMunicipal, rps, null);
                antiga.NfseSubstituidora = nova.Numero;
                return nova;
            }
        }

        private static bool Igual(string a, string b)
        {
            a = (a ?? "").Trim().TrimStart('0');
            b = (b ?? "").Trim().TrimStart('0');
            return a == b;
        }
    }
}
