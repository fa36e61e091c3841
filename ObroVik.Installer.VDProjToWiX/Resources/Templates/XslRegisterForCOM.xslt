<?xml version="1.0" encoding="utf-8"?>
<!-- Lists the source path of each file in RegisterForCOM.xml, one a line, for the wixproj to harvest.
     Project outputs (Type="ProjectOutput") come from the project harvest and are not listed. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8" />
  <xsl:template match="/">
    <xsl:for-each select="/*/COMEntry[@Type='File']">
      <xsl:value-of select="@Source" />
      <xsl:text>&#13;&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
