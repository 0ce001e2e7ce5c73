<?xml version="1.0" encoding="UTF-8"?>
<!-- CFDI 4.0 (namespace http://www.sat.gob.mx/cfd/4), with its complements (e.g. nomina12).
     Original string (SAT's rule): the value of every attribute of the document's elements, in document
     order, whitespace normalized, each after a "|", the whole between "||" and "||". Left out: the root's Sello and Certificado,
     attributes of other namespaces (xsi:schemaLocation), the Addenda and the TimbreFiscalDigital. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">|<xsl:apply-templates select="*"/>||</xsl:template>
  <xsl:template match="/*">
    <xsl:apply-templates select="@*[not(name()='Sello' or name()='Certificado')]"/>
    <xsl:apply-templates select="*"/>
  </xsl:template>
  <xsl:template match="*">
    <xsl:apply-templates select="@*"/>
    <xsl:apply-templates select="*"/>
  </xsl:template>
  <xsl:template match="*[local-name()='Addenda' or local-name()='TimbreFiscalDigital']"/>
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>
  <xsl:template match="@*[namespace-uri()!='']"/>
</xsl:stylesheet>
