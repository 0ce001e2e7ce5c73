<?xml version="1.0" encoding="UTF-8"?>
<!-- Timbre fiscal digital 1.1 (namespace http://www.sat.gob.mx/TimbreFiscalDigital), alone or inside a
     stamped document's Complemento. Original string (SAT's rule): the value of every attribute of the
     (first) TimbreFiscalDigital but SelloSAT, in document order, whitespace normalized, each after a "|",
     the whole between "||" and "||". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">|<xsl:apply-templates select="(//*[local-name()='TimbreFiscalDigital'])[1]/@*[namespace-uri()='' and not(name()='SelloSAT' or name()='selloSAT')]"/>||</xsl:template>
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>
</xsl:stylesheet>
