/*
 * Converts a session ControlTagSaci into the ControlTag shapes of four services (Stamping2,
 * CancelacionCFD, CancelRetenciones, RetencionesService). Every method copies the six licensing
 * fields and the version unchanged, but each fills the time zone its own way. Any exception during
 * the copy, including a null ct or ct.licenciamiento, is rethrown as an ExceptionDSL with code
 * "12010" that keeps the original as its inner exception. The Stamping2 result is the one object
 * built in the constructor, while the other three build a new object on each call.
 */
using System;
using SaciEntities.Sessions.Etc;

namespace CFDStamp
{
    public class GetStampedControlTag
    {
        /// <summary>
        /// Shared across calls: each getStampedControlTag call overwrites and returns this same
        /// instance, so a caller still holding an earlier result sees it change.
        /// </summary>
        CFDStamp.Stamping2.ControlTag _result;
        public GetStampedControlTag()
        {
            // The nested licenciamiento and timeZone objects are created here once, so
            // getStampedControlTag only assigns their fields and never dereferences a null child.
            _result = new CFDStamp.Stamping2.ControlTag();
            _result.licenciamiento = new CFDStamp.Stamping2.Licenciamiento();
            _result.timeZone = new CFDStamp.Stamping2.TimeZone();
        }

        public Stamping2.ControlTag getStampedControlTag(ControlTagSaci ct)
        {
            try
            {
                _result.licenciamiento.CodigoActivacion = ct.licenciamiento.CodigoActivacion;
                _result.licenciamiento.CodigoSitio = ct.licenciamiento.CodigoSitio;
                _result.licenciamiento.CompanyCode = ct.licenciamiento.CompanyCode;
                _result.licenciamiento.Serial = ct.licenciamiento.Serial;
                _result.licenciamiento.serviceId = ct.licenciamiento.serviceId;
                _result.licenciamiento.VersionTag = ct.licenciamiento.VersionTag;
                // Stamping2 always gets offset 0, whatever ct.timeZone holds; only the name is
                // taken from the session, and it becomes null when ct.timeZone is null.
                _result.timeZone.offset = 0;
                _result.timeZone.standardName = ct.timeZone != null ? ct.timeZone.standardName : null;
                _result.version = ct.version;
            }
            catch (Exception ex)
            {
                throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12010").SaciMessage, "12010", ex);
            }
            return _result;
        }

        public CancelacionCFD.ControlTag getStampedControlTagCancelacion(ControlTagSaci ct) {
            CFDStamp.CancelacionCFD.ControlTag controlTag = new CancelacionCFD.ControlTag();
            controlTag.licenciamiento = new CancelacionCFD.Licenciamiento();
            controlTag.timeZone = new CancelacionCFD.TimeZone();
            try
            {
                controlTag.licenciamiento.CodigoActivacion = ct.licenciamiento.CodigoActivacion;
                controlTag.licenciamiento.CodigoSitio = ct.licenciamiento.CodigoSitio;
                controlTag.licenciamiento.CompanyCode = ct.licenciamiento.CompanyCode;
                controlTag.licenciamiento.Serial = ct.licenciamiento.Serial;
                controlTag.licenciamiento.serviceId = ct.licenciamiento.serviceId;
                controlTag.licenciamiento.VersionTag = ct.licenciamiento.VersionTag;
                // Unlike the other methods, ct.timeZone is used without a null check, so a missing
                // time zone ends in the "12010" exception below.
                controlTag.timeZone.offset = ct.timeZone.offset;
                controlTag.timeZone.standardName = ct.timeZone.standardName;
                controlTag.version = ct.version;
            }
            catch (Exception ex)
            {
                throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12010").SaciMessage, 
                    "12010", ex);
            }
            return controlTag;
        }

        public CancelRetenciones.ControlTag getStampedControlTagCancelacionRetencion(ControlTagSaci ct)
        {
            CFDStamp.CancelRetenciones.ControlTag controlTag = new CancelRetenciones.ControlTag();
            controlTag.licenciamiento = new CancelRetenciones.Licenciamiento();
            controlTag.timeZone = new CancelRetenciones.TimeZone();
            try
            {
                controlTag.licenciamiento.CodigoActivacion = ct.licenciamiento.CodigoActivacion;
                controlTag.licenciamiento.CodigoSitio = ct.licenciamiento.CodigoSitio;
                controlTag.licenciamiento.CompanyCode = ct.licenciamiento.CompanyCode;
                controlTag.licenciamiento.Serial = ct.licenciamiento.Serial;
                controlTag.licenciamiento.serviceId = ct.licenciamiento.serviceId;
                controlTag.licenciamiento.VersionTag = ct.licenciamiento.VersionTag;
                // Uses the server's local zone, not the session's. TotalHours is rounded by
                // Convert.ToInt32 to the nearest integer, with halves going to the even number:
                // -6.0 gives -6, and -3.5 gives -4.
                controlTag.timeZone.offset = Convert.ToInt32(TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalHours);
                controlTag.timeZone.standardName = TimeZone.CurrentTimeZone.StandardName;
                controlTag.version = ct.version;
            }
            catch (Exception ex)
            {
                throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12010").SaciMessage,
                    "12010", ex);
            }
            return controlTag;
        }
        public RetencionesService.ControlTag getStampedControlTagRetenciones(ControlTagSaci ct)
        {
            CFDStamp.RetencionesService.ControlTag controlTag = new RetencionesService.ControlTag();
            controlTag.licenciamiento = new RetencionesService.Licenciamiento();
            controlTag.timeZone = new RetencionesService.TimeZone();
            try
            {
                controlTag.licenciamiento.CodigoActivacion = ct.licenciamiento.CodigoActivacion;
                controlTag.licenciamiento.CodigoSitio = ct.licenciamiento.CodigoSitio;
                controlTag.licenciamiento.CompanyCode = ct.licenciamiento.CompanyCode;
                controlTag.licenciamiento.Serial = ct.licenciamiento.Serial;
                controlTag.licenciamiento.serviceId = ct.licenciamiento.serviceId;
                controlTag.licenciamiento.VersionTag = ct.licenciamiento.VersionTag;
                // Takes only the whole-hour part of the server's current offset, with no rounding:
                // -06:00 gives -6, and +05:30 gives 5.
                controlTag.timeZone.offset = DateTimeOffset.Now.Offset.Hours;
                // The name still comes from the session, so the offset and the name can describe
                // different zones.
                controlTag.timeZone.standardName = ct.timeZone!=null ? ct.timeZone.standardName : null;
                controlTag.version = ct.version;
            }
            catch (Exception ex)
            {
                throw new DSLCommon.ExceptionDSL(DSLCommon.DSLErrorHandler.DSLErrorConvert("12010").SaciMessage,
                    "12010", ex);
            }
            return controlTag;
        }
    }
}
