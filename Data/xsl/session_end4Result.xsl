<?xml version="1.0" encoding="utf-8"?>
<!-- The server's SOAP reply, or a plain reply, as SESSION_END_RESPONSE: the children of the element that holds RETURN_CODE, without SOAP types. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="/">
    <SESSION_END_RESPONSE>
      <xsl:apply-templates select="(//*[RETURN_CODE])[1]/*"/>
    </SESSION_END_RESPONSE>
  </xsl:template>
  <xsl:template match="*">
    <xsl:element name="{local-name()}">
      <xsl:apply-templates/>
    </xsl:element>
  </xsl:template>
</xsl:stylesheet>
