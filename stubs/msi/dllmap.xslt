<?xml version="1.0" encoding="utf-8"?>
<!-- Copies an exe's App.config and adds Mono dllmaps that send the Windows Installer imports
     ("Msi", "msi.dll") to the stand-in libmsi.so (stubs/msi/msi.c). Applied by stubs/stubs.targets
     on Linux builds only: .NET on Windows refuses a config that holds dllmap. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="library" />
  <xsl:template match="@*|node()">
    <xsl:copy><xsl:apply-templates select="@*|node()" /></xsl:copy>
  </xsl:template>
  <xsl:template match="/configuration">
    <xsl:copy>
      <xsl:apply-templates select="@*|node()" />
      <dllmap dll="Msi" target="{$library}" os="!windows" />
      <dllmap dll="msi.dll" target="{$library}" os="!windows" />
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
