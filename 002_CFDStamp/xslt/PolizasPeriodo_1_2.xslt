<?xml version="1.0" encoding="UTF-8"?>
<!-- Electronic accounting 1.3: journal entries (pólizas del periodo) (namespace http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo).
     Original string: the value of every attribute of the document's elements, in document order, whitespace
     normalized, each after a "|", the whole between "||" and "||". Left out: the root's seal (Sello, noCertificado,
     Certificado) and attributes of other namespaces (xsi:schemaLocation). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">|<xsl:apply-templates select="*"/>||</xsl:template>
  <xsl:template match="/*">
    <xsl:apply-templates select="@*[not(name()='Sello' or name()='noCertificado' or name()='Certificado')]"/>
    <xsl:apply-templates select="*"/>
  </xsl:template>
  <xsl:template match="*">
    <xsl:apply-templates select="@*"/>
    <xsl:apply-templates select="*"/>
  </xsl:template>
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>
  <xsl:template match="@*[namespace-uri()!='']"/>
</xsl:stylesheet>
