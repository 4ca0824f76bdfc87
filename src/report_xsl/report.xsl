<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns an erasure report (the XML that GarroviaXML5 writes) into a standalone HTML page.
  Parameters (XslTransformer):
    lang-file                   a language file (see lang_en.xml); without it the entry names are the labels
    embedVerificationPercentage "true" shows entries named verification_percentage
    showAllTargetFiles          "true" lists every file of a target, else only the target's summary
  The signature statement stays last and on one line: HideSignature removes it by its markup.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="no"/>

  <xsl:param name="lang-file" select="''"/>
  <xsl:param name="embedVerificationPercentage" select="'false'"/>
  <xsl:param name="showAllTargetFiles" select="'false'"/>

  <xsl:variable name="labels" select="document($lang-file)/language/label"/>

  <xsl:template name="label">
    <xsl:param name="key"/>
    <xsl:param name="default" select="$key"/>
    <xsl:choose>
      <xsl:when test="$lang-file != '' and $labels[@key = $key]"><xsl:value-of select="$labels[@key = $key]"/></xsl:when>
      <xsl:otherwise><xsl:value-of select="$default"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="/root">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
        <title><xsl:call-template name="label"><xsl:with-param name="key" select="'title'"/><xsl:with-param name="default" select="'Erasure report'"/></xsl:call-template></title>
        <style type="text/css">body{font-family:sans-serif;margin:2em}table{border-collapse:collapse;margin:.3em 0 1em}td{border:1px solid #ccc;padding:2px 8px}td.name{background:#f2f2f2}div.group{margin-left:1.5em}.statement{margin-top:3em}</style>
      </head>
      <body>
        <h1><xsl:call-template name="label"><xsl:with-param name="key" select="'title'"/><xsl:with-param name="default" select="'Erasure report'"/></xsl:call-template></h1>
        <xsl:apply-templates select="report"/>
        <xsl:if test="user_data/*">
          <div class="group user_data">
            <h2><xsl:call-template name="label"><xsl:with-param name="key" select="'user_data'"/></xsl:call-template></h2>
            <xsl:apply-templates select="user_data/entries"/>
          </div>
        </xsl:if>
        <div class="statement"><div class="statement_text"><xsl:call-template name="label"><xsl:with-param name="key" select="'statement'"/><xsl:with-param name="default" select="'I hereby confirm that the erasure described in this report has been carried out as stated.'"/></xsl:call-template></div><div class="signatures">______________________ <xsl:call-template name="label"><xsl:with-param name="key" select="'operator'"/><xsl:with-param name="default" select="'Operator'"/></xsl:call-template> ______________________ Supervisor</div></div>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="report">
    <xsl:call-template name="entry-table"/>
    <xsl:apply-templates select="entries"/>
  </xsl:template>

  <xsl:template name="entry-table">
    <xsl:variable name="shown" select="entry[@name != 'verification_percentage' or $embedVerificationPercentage = 'true']"/>
    <xsl:if test="$shown">
      <table>
        <xsl:for-each select="$shown">
          <tr>
            <td class="name"><xsl:call-template name="label"><xsl:with-param name="key" select="@name"/></xsl:call-template></td>
            <td class="value"><xsl:value-of select="."/></td>
          </tr>
        </xsl:for-each>
      </table>
    </xsl:if>
  </xsl:template>

  <!-- A group of entries, with its own groups inside. Empty groups are left out. -->
  <xsl:template match="entries">
    <xsl:if test="(entry or entries) and (@name != 'files' or $showAllTargetFiles = 'true')">
      <div class="group {@name}">
        <h3><xsl:call-template name="label"><xsl:with-param name="key" select="@name"/></xsl:call-template></h3>
        <xsl:call-template name="entry-table"/>
        <xsl:apply-templates select="entries"/>
      </div>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
