<?xml version="1.0" encoding="utf-8"?>
<!-- SESSION_BEGIN_REQUEST to the SOAP envelope of the session_begin4 operation: the request's elements go into the body as they are. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:tns="urn:socratesWSDL">
  <xsl:output method="xml" encoding="utf-8"/>
  <xsl:template match="/*">
    <SOAP-ENV:Envelope>
      <SOAP-ENV:Body>
        <tns:session_begin4>
          <xsl:copy-of select="*"/>
        </tns:session_begin4>
      </SOAP-ENV:Body>
    </SOAP-ENV:Envelope>
  </xsl:template>
</xsl:stylesheet>
