<?xml version="1.0" encoding="UTF-8"?>
<!-- Original string of a digital document 1.0 (DoctoDigital_1_0.cs, Fiscal/AppSettings/PathXSLT):
     "||", then the value of every attribute in document order, each after a "|", then "||".
     The attributes that Issue writes after building this string (NumCert, Firma, Cert) are left
     out, so the sealed document gives back the string that was sealed. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="/">
    <xsl:text>|</xsl:text>
    <xsl:apply-templates select="//@*[name() != 'NumCert' and name() != 'Firma' and name() != 'Cert' and namespace-uri() != 'http://www.w3.org/2001/XMLSchema-instance']"/>
    <xsl:text>||</xsl:text>
  </xsl:template>
  <xsl:template match="@*">
    <xsl:text>|</xsl:text>
    <xsl:value-of select="normalize-space(.)"/>
  </xsl:template>
</xsl:stylesheet>
