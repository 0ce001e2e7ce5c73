using System;
using DSLCommon;

namespace CFDStamp.DoctoDigital
{
    /// <summary>
    /// A fiscal document described by request parameters (session/indexname, session/id,
    /// document/id, document/type, document/xml): issues (seals) it, stamps it at the PAC and
    /// writes its metadata.
    /// </summary>
    public class DoctoBase
    {
        protected readonly DocumentParameters _parameters;

        public DoctoBase(DocumentParameters parameters)
        {
            _parameters = parameters;
        }

        public void Issue()
        {
            throw new NotImplementedException();
        }

        public void Stamp()
        {
            throw new NotImplementedException();
        }

        public void SetMetadata(MetadataEstatus status, bool overwrite)
        {
            throw new NotImplementedException();
        }

        public void SetAdditionalMetadata()
        {
            throw new NotImplementedException();
        }

        public void SetAdditionalMetadataToStamp()
        {
            throw new NotImplementedException();
        }

        public string GetSello()
        {
            throw new NotImplementedException();
        }

        public string GetOriginalStringComprobante()
        {
            throw new NotImplementedException();
        }

        public string GetOriginalStringTimbreFiscal()
        {
            throw new NotImplementedException();
        }
    }
}
