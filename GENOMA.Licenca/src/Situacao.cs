/*
 * Builds the license state once, in the constructor, using the server's clock rather than the
 * local one. With no stored license it saves a new inactive one dated today. Otherwise it copies
 * the stored fields and marks the license inactive when the stored flag says so or when the
 * last-read date is later than the server's date. DadosLicenca then exposes the result.
 */
namespace GENOMA.Licenca
{
    using DAL;
    using Modelos;
    using System;

    public class Situacao
    {
        private Modelos.Licenca lic = new Modelos.Licenca();

        public Situacao()
        {
            DateTime now = DALGeral.DataHoraServidor;
            if (Config.Licenca == null)
            {
                this.lic = new Modelos.Licenca
                {
                    LastRead = now.Date,
                    Inativo = true
                };
                // Persists the new record at once through its encrypted form, so it exists on the
                // next read.
                new DALConfiguracoes().AlterarLicenca(this.lic.DadosEncriptados);
            }
            else
            {
                try
                {
                    this.lic.LastRead = Config.Licenca.LastRead;
                    this.lic.DiasRestante = Config.Licenca.DiasRestante;
                    this.lic.UUIDs = Config.Licenca.UUIDs;
                    if (Config.Licenca.Inativo)
                    {
                        this.lic.Inativo = true;
                    }
                    else if (this.lic.LastRead > now.Date)
                    {
                        this.lic.Inativo = true;
                    }
                    else
                    {
                        this.lic.Inativo = false;
                    }
                }
                catch
                {
                    this.lic.LastRead = now.AddDays(-31d).Date;
                    this.lic.DiasRestante = 1d;
                    this.lic.Inativo = true;
                }
            }
        }

        public Modelos.Licenca DadosLicenca
        {
            get { return lic; }
        }
    }
}
