<?xml version="1.0" encoding="utf-8"?>
<!-- An XSL plugin that needs no network: its containers are made by the transform itself. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="urn:schemas-cyretro-org:xslt" exclude-result-prefixes="x">
  <xsl:template match="/plugin">
    <plugin>
      <name>Clock</name>
      <period>1</period>
      <description>Shows when it was last refreshed</description>
      <link></link>
      <artwork></artwork>
      <container>clock</container>
      <enabled>true</enabled>
    </plugin>
  </xsl:template>
  <xsl:template match="/container[. = 'clock']">
    <container name="Clock">
      <item>
        <metadatum tag="a.title">Refreshed at <xsl:value-of select="x:now()"/></metadatum>
      </item>
      <container>clock/later</container>
    </container>
  </xsl:template>
  <xsl:template match="/container[. = 'clock/later']">
    <container name="Later" description="A container below the plugin's own">
      <item>
        <metadatum tag="a.title">Later track</metadatum>
      </item>
    </container>
  </xsl:template>
</xsl:stylesheet>
