<?xml version="1.0" encoding="utf-8"?>
<!-- Applied by heat to each harvested project. A component belongs to the group "<project>.<output group>";
     the settings of that group are read from _<project>.xml beside this file. In the Binaries group the
     project's main output gets the file id and component id ("com" + id) that the main .wxs refers to. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:wix="$wix_namespace$" xmlns="$wix_namespace$" exclude-result-prefixes="wix">
  <xsl:output method="xml" encoding="utf-8" indent="yes" />

  <xsl:template match="@*|node()">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
    </xsl:copy>
  </xsl:template>

  <!-- The output group of a component group id: the part after its last dot. -->
  <xsl:template name="group">
    <xsl:param name="id" />
    <xsl:choose>
      <xsl:when test="contains($id, '.')">
        <xsl:call-template name="group">
          <xsl:with-param name="id" select="substring-after($id, '.')" />
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$id" /></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- The new id of a component, or an empty string when it keeps its own. -->
  <xsl:template name="sharedId">
    <xsl:param name="componentId" />
    <xsl:variable name="groupId" select="//wix:ComponentGroup[wix:ComponentRef/@Id = $componentId]/@Id" />
    <xsl:variable name="group">
      <xsl:call-template name="group">
        <xsl:with-param name="id" select="$groupId" />
      </xsl:call-template>
    </xsl:variable>
    <xsl:if test="$group = 'Binaries' and //wix:ComponentGroup[@Id = $groupId]/wix:ComponentRef[1]/@Id = $componentId">
      <xsl:value-of select="document(concat('_', substring($groupId, 1, string-length($groupId) - 9), '.xml'))/ProjectOutput/@SharedFileId" />
    </xsl:if>
  </xsl:template>

  <xsl:template match="wix:Component">
    <xsl:variable name="groupId" select="//wix:ComponentGroup[wix:ComponentRef/@Id = current()/@Id]/@Id" />
    <xsl:variable name="group">
      <xsl:call-template name="group">
        <xsl:with-param name="id" select="$groupId" />
      </xsl:call-template>
    </xsl:variable>
    <xsl:variable name="uri">
      <xsl:if test="$groupId != ''">
        <xsl:value-of select="concat('_', substring($groupId, 1, string-length($groupId) - string-length($group) - 1), '.xml')" />
      </xsl:if>
    </xsl:variable>
    <xsl:variable name="settings" select="document(string($uri))/ProjectOutput/*[local-name() = $group]" />
    <xsl:variable name="sharedId">
      <xsl:call-template name="sharedId">
        <xsl:with-param name="componentId" select="@Id" />
      </xsl:call-template>
    </xsl:variable>
    <xsl:choose>
      <xsl:when test="$settings">
        <Component>
          <xsl:apply-templates select="@*" />
          <xsl:if test="$sharedId != ''">
            <xsl:attribute name="Id"><xsl:value-of select="concat('com', $sharedId)" /></xsl:attribute>
          </xsl:if>
          <xsl:attribute name="Permanent"><xsl:value-of select="$settings/Permanent" /></xsl:attribute>
          <xsl:attribute name="SharedDllRefCount"><xsl:value-of select="$settings/SharedDllRefCount" /></xsl:attribute>
          <xsl:attribute name="Transitive"><xsl:value-of select="$settings/Transitive" /></xsl:attribute>
          <xsl:if test="$settings/Condition">
            <Condition><xsl:value-of select="$settings/Condition" /></Condition>
          </xsl:if>
          <xsl:for-each select="node()">
            <xsl:choose>
              <xsl:when test="self::wix:File">
                <File>
                  <xsl:apply-templates select="@*" />
                  <xsl:if test="$sharedId != '' and not(preceding-sibling::wix:File)">
                    <xsl:attribute name="Id"><xsl:value-of select="$sharedId" /></xsl:attribute>
                  </xsl:if>
                  <xsl:for-each select="$settings/DiskId | $settings/Hidden | $settings/KeyPath | $settings/ReadOnly | $settings/System | $settings/Vital | $settings/SelfRegCost | $settings/TrueType | $settings/Assembly | $settings/Compressed[. != '']">
                    <xsl:attribute name="{local-name()}"><xsl:value-of select="." /></xsl:attribute>
                  </xsl:for-each>
                  <xsl:apply-templates select="node()" />
                </File>
              </xsl:when>
              <xsl:otherwise>
                <xsl:apply-templates select="." />
              </xsl:otherwise>
            </xsl:choose>
          </xsl:for-each>
        </Component>
      </xsl:when>
      <xsl:otherwise>
        <xsl:copy>
          <xsl:apply-templates select="@*|node()" />
        </xsl:copy>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="wix:ComponentRef">
    <xsl:variable name="sharedId">
      <xsl:call-template name="sharedId">
        <xsl:with-param name="componentId" select="@Id" />
      </xsl:call-template>
    </xsl:variable>
    <xsl:copy>
      <xsl:apply-templates select="@*" />
      <xsl:if test="$sharedId != ''">
        <xsl:attribute name="Id"><xsl:value-of select="concat('com', $sharedId)" /></xsl:attribute>
      </xsl:if>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
