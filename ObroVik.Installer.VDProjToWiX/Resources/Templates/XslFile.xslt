<?xml version="1.0" encoding="utf-8"?>
<!-- Applied by heat to each file harvested from RegisterForCOM.xml. The entry is found by file name;
     the component and file get the ids and directory the main .wxs refers to, and the file the
     settings of the setup project. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:wix="$wix_namespace$" xmlns="$wix_namespace$" exclude-result-prefixes="wix">
  <xsl:output method="xml" encoding="utf-8" indent="yes" />
  <xsl:variable name="entries" select="document('RegisterForCOM.xml')/*/COMEntry[@Type='File']" />

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="wix:DirectoryRef[wix:Component/wix:File]">
    <xsl:variable name="entry" select="$entries[substring(@Source, string-length(@Source) - string-length(substring-after(current()/wix:Component/wix:File/@Source, 'SourceDir\')) + 1) = substring-after(current()/wix:Component/wix:File/@Source, 'SourceDir\')][1]" />
    <DirectoryRef Id="{$entry/@DirectoryId}">
      <xsl:apply-templates select="node()">
        <xsl:with-param name="entry" select="$entry" />
      </xsl:apply-templates>
    </DirectoryRef>
  </xsl:template>

  <xsl:template match="wix:Component">
    <xsl:param name="entry" />
    <xsl:variable name="id">
      <xsl:choose>
        <xsl:when test="$entry/@SharedFileId"><xsl:value-of select="$entry/@SharedFileId" /></xsl:when>
        <xsl:otherwise><xsl:value-of select="$entry/@Id" /></xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <Component Id="com{$id}">
      <xsl:copy-of select="@Guid" />
      <xsl:attribute name="Permanent"><xsl:value-of select="$entry/Permanent" /></xsl:attribute>
      <xsl:attribute name="SharedDllRefCount"><xsl:value-of select="$entry/SharedDllRefCount" /></xsl:attribute>
      <xsl:attribute name="Transitive"><xsl:value-of select="$entry/Transitive" /></xsl:attribute>
      <xsl:if test="$entry/Condition">
        <Condition><xsl:value-of select="$entry/Condition" /></Condition>
      </xsl:if>
      <xsl:for-each select="wix:File">
        <File Id="{$id}" Source="{$entry/@Source}" KeyPath="{$entry/KeyPath}" Hidden="{$entry/Hidden}" ReadOnly="{$entry/ReadOnly}" System="{$entry/System}" Vital="{$entry/Vital}" TrueType="{$entry/TrueType}">
          <xsl:if test="$entry/Assembly">
            <xsl:attribute name="Assembly"><xsl:value-of select="$entry/Assembly" /></xsl:attribute>
          </xsl:if>
          <xsl:apply-templates select="node()" />
        </File>
      </xsl:for-each>
      <xsl:apply-templates select="node()[not(self::wix:File)]" />
    </Component>
  </xsl:template>

  <xsl:template match="wix:ComponentRef">
    <xsl:variable name="file" select="//wix:Component[@Id = current()/@Id]/wix:File/@Source" />
    <xsl:variable name="entry" select="$entries[substring(@Source, string-length(@Source) - string-length(substring-after($file, 'SourceDir\')) + 1) = substring-after($file, 'SourceDir\')][1]" />
    <ComponentRef>
      <xsl:attribute name="Id">
        <xsl:text>com</xsl:text>
        <xsl:choose>
          <xsl:when test="$entry/@SharedFileId"><xsl:value-of select="$entry/@SharedFileId" /></xsl:when>
          <xsl:otherwise><xsl:value-of select="$entry/@Id" /></xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
    </ComponentRef>
  </xsl:template>
</xsl:stylesheet>
