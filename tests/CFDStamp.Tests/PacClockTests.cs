using System;
using Xunit;

namespace CFDStamp.Tests
{
    /// <summary>
    /// GetCurrenPactDateTime and GetCurrenPactDateTimeRetenciones, called on the hosted
    /// StampServiceDocStyle as a WCF client calls them, answer the clock of the PAC that the
    /// session's application type or the withholding URL setting names.
    /// </summary>
    public class PacClockTests : IClassFixture<Servers>
    {
        readonly Servers servers;
        readonly IStampServiceDocStyle service;

        public PacClockTests(Servers servers)
        {
            this.servers = servers;
            service = servers.Client<IStampServiceDocStyle>("StampServiceDocStyle");
        }

        static void AssertPacTime(int offsetMinutes, DateTime pacTime)
        {
            Assert.InRange((pacTime - DateTime.Now.AddMinutes(offsetMinutes)).TotalMinutes, -2, 2);
        }

        [Theory]
        [InlineData(SaciEntities.Sessions.Type.Desktop, Servers.AdminPAQOffset)]
        [InlineData(SaciEntities.Sessions.Type.CFDIContextNominas, Servers.NominasOffset)]
        public void PacDateTime_comes_from_the_stamping_PAC_of_the_session_application(SaciEntities.Sessions.Type appType, int offsetMinutes)
        {
            AssertPacTime(offsetMinutes, service.GetCurrenPactDateTime(servers.Login(appType)));
        }

        [Fact]
        public void PacDateTime_of_an_unknown_session_comes_from_the_AdminPAQ_PAC()
        {
            AssertPacTime(Servers.AdminPAQOffset, service.GetCurrenPactDateTime(Guid.NewGuid().ToString()));
        }

        [Fact]
        public void PacDateTimeRetenciones_comes_from_the_withholding_PAC()
        {
            AssertPacTime(Servers.RetencionesOffset, service.GetCurrenPactDateTimeRetenciones(servers.Login(SaciEntities.Sessions.Type.CFDIContextNominas)));
        }
    }
}
