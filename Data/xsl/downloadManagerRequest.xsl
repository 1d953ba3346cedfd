<?xml version="1.0" encoding="utf-8"?>
<!-- DOWNLOAD_MANAGER_REQUEST to the SOAP envelope of the downloadManager operation: the request's elements go into the body as they are. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:tns="urn:socratesWSDL">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="/*">
    <SOAP-ENV:Envelope>
      <SOAP-ENV:Body>
        <tns:downloadManager>
          <xsl:copy-of select="*"/>
        </tns:downloadManager>
      </SOAP-ENV:Body>
    </SOAP-ENV:Envelope>
  </xsl:template>
</xsl:stylesheet>
