/*
 * Collects log events raised by the script engine's reportable objects into a list of ReportItem
 * entries, and renders them with the engine settings as an HTML page with its own stylesheet,
 * script and icons. ConnectEvents subscribes four severity handlers on the engine, its sync
 * manager, the script base and the objects below it. Each handler passes the event to
 * reportsomething, which timestamps the item and appends it. GenerateReport then sorts the items
 * and builds the page through one HtmlTextWriter in a fixed order: header, info line, settings,
 * log table, footer. It copies embedded resources next to the page and writes the page last;
 * DisconnectEvents walks the same objects to remove the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

using System.Web;
using System.Web.UI;

using Plugin.ScriptEngine.Synchronisation;

using ScriptEngineInterface;

namespace Plugin.ScriptEngine.Utilities
{

    /// <summary>
    /// A standalone class used for generation of an html report
    /// based on the events raised by the script engine's reportable objects
    /// </summary>
    public class ReportGenerator
    {

        #region Constructors

        /// <summary>
        /// Starts with an empty item list. The engine passed here is the root for every later event
        /// subscription and for the settings and script base read during report generation, so it
        /// must be set before ConnectEvents or GenerateReport is called.
        /// </summary>
        public ReportGenerator(Main ScriptEngine) {
            this._items = new List<ReportItem>();
            this._scriptengine = ScriptEngine;
        }

        #endregion

        #region Private members

        /// <summary>
        /// Items in arrival order until GenerateReport sorts this list in place; the row index used
        /// for element ids comes from the sorted order.
        /// </summary>
        List<ReportItem> _items;
        /// <summary>
        /// Engine whose objects are watched; ScriptBase and Settings below read through it on each
        /// access.
        /// </summary>
        Main _scriptengine;

        #endregion

        #region Public Properties

        /// <summary>
        /// Exposes the live list, not a copy, so callers see items as events arrive. Clear swaps in
        /// a new list, so a reference taken from here earlier keeps the old items.
        /// </summary>
        public List<ReportItem> ReportItems {
            get { return _items; }
            set { _items = value; }
        }

        public ScriptBase ScriptBase
        {
            get { return this.ScriptEngine.ScriptBase; }
        }

        /// <summary>
        /// Replacing the engine does not move event subscriptions: handlers stay attached to the
        /// objects reached through the previous engine until DisconnectEvents is called, and that
        /// call walks the current engine instead.
        /// </summary>
        public Main ScriptEngine
        {
            get { return _scriptengine; }
            set { _scriptengine = value; }
        }

        public ScriptEngineSettings Settings
        {
            get { return this.ScriptEngine.Settings; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Common sink for all four event handlers: builds one ReportItem with the severity chosen
        /// by the caller, stamps it with the local time of arrival and appends it. Items are not
        /// deduplicated, so an object subscribed twice produces two items per event.
        /// </summary>
        private void reportsomething(string Message, Exception ex, IReportable reportable, ReportItemType type)
        {
            ReportItem item = new ReportItem();            
            item.Type = type;
            item.Message = Message;
            item.Exception = ex;
            item.ReportableObject = reportable;
            item.Timestamp = DateTime.Now;
            this.ReportItems.Add(item);
        }
        
        
        /// <summary>
        /// Clear the report items
        /// </summary>
        public void Clear()
        {
            // Replaces the list instead of emptying it, so the event handlers write into the fresh
            // list from the next event on.
            this._items = new List<ReportItem>();
        }

        /// <summary>
        /// returns the name of the css class based on the items type
        /// </summary>
        /// <param name="type">The report items severity</param>
        /// <returns>the name of the css class</returns>
        private string converttypetostring(ReportItemType type)
        {
            // The returned word serves as the table cell CSS class and as the icon file name in
            // AddReport; for example, Warn gives class warn and UpdateReportFiles/warn.png, one of
            // the icons GenerateReport copies.
            switch (type)
            {
                case ReportItemType.Debug:
                    return "debug";
                case ReportItemType.Info:
                    return "info";
                case ReportItemType.Warn:
                    return "warn";
                case ReportItemType.Error:
                    return "error";
                default:
                    return "issuecontent";
            }
        }

        /// <summary>
        /// Lends the engine's elevation provider to the sync manager only for the duration of the
        /// snapshot save.
        /// </summary>
        public void SaveSnapshotFile(string filename)
        {
            try
            {
                this.ScriptEngine.Syncmanager.ElevationProvider = this.ScriptEngine.ElevationProvider;
                this.ScriptEngine.Syncmanager.SaveSnapshotfile(filename);
            }
            finally
            {
                // Runs even when the save throws, so the sync manager never keeps the provider
                // after this call returns.
                this.ScriptEngine.Syncmanager.ElevationProvider = null;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Subscribes to the objects present at call time; objects added to the script base
        /// afterwards are not watched. Calling this twice attaches every handler twice, and each
        /// event is then recorded twice.
        /// </summary>
        public void ConnectEvents()
        {
            this.ConnectEvents(this.ScriptEngine, true);
            this.ConnectEvents(this.ScriptEngine.Syncmanager, true);
            this.ConnectEvents(this.ScriptEngine.ScriptBase, true);

            // Pre and Post are passed on their own, separately from the VersionDirectories list,
            // so their events are captured too.
            this.ConnectEvents(this.ScriptEngine.ScriptBase.Pre, true);
            this.ConnectEvents(this.ScriptEngine.ScriptBase.Post, true);
            foreach (var verdir in this.ScriptEngine.ScriptBase.VersionDirectories)
            {
                this.ConnectEvents(verdir, true);
            }
        }

        /// <summary>
        /// Adds or removes the same four handlers. Removal works with a new delegate because
        /// delegates to the same method on the same instance compare equal.
        /// </summary>
        private void ConnectEvents(IReportable reportable, bool connect)
        {
            if (connect)
            {
                reportable.Info += new ReportableEventHandler(this.reportable_Info);
                reportable.Warn += new ReportableEventHandler(this.reportable_Warn);
                reportable.Error += new ReportableEventHandler(this.reportable_Error);
                reportable.Debug += new ReportableEventHandler(this.reportable_Debug);
            }
            else
            {
                reportable.Info -= new ReportableEventHandler(this.reportable_Info);
                reportable.Warn -= new ReportableEventHandler(this.reportable_Warn);
                reportable.Error -= new ReportableEventHandler(this.reportable_Error);
                reportable.Debug -= new ReportableEventHandler(this.reportable_Debug);
            }
        }

        /// <summary>
        /// Covers a version directory and its contents: the directory itself, each update item in
        /// it and, for items that are UpdateScript, each of their SQL statements. The cast to
        /// IReportable selects the general overload, so this one does not call itself.
        /// </summary>
        private void ConnectEvents(VersionDirectory verdir, bool connect)
        {
            this.ConnectEvents((IReportable)verdir, connect);
            foreach (Interfaces.IUpdateItem item in verdir.UpdateItems)
            {
                this.ConnectEvents((IReportable)item, connect);
                if (item is UpdateScript)
                {
                    UpdateScript script = (UpdateScript)item;
                    foreach (SqlStatement stmt in script.Statements)
                    {
                        this.ConnectEvents((IReportable)stmt, connect);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors ConnectEvents over the same set of objects, as reached through the current
        /// engine, so handlers attached to objects no longer reachable from it stay attached.
        /// </summary>
        public void DisconnectEvents()
        {
            this.ConnectEvents(this.ScriptEngine, false);
            this.ConnectEvents(this.ScriptEngine.Syncmanager, false);
            this.ConnectEvents(this.ScriptEngine.ScriptBase, false);

            this.ConnectEvents(this.ScriptEngine.ScriptBase.Pre, false);
            this.ConnectEvents(this.ScriptEngine.ScriptBase.Post, false);
            foreach (var verdir in this.ScriptEngine.ScriptBase.VersionDirectories)
            {
                this.ConnectEvents(verdir, false);
            }
        }

        /// <summary>
        /// Generates a html report based on the data in the _items list
        /// </summary>
        /// <param name="fileName">The filename for the report</param>
        public List<string> GenerateReport(string fileName)
        {
            // Sorts the stored list in place with ReportItem's default comparison; table rows and
            // their exceptionInfo ids follow this order.
            ReportItems.Sort();

            StringBuilder sb = new StringBuilder();
            // The page is built in memory first. AddHeader leaves html and body open and AddFooter
            // closes them, so the calls between must keep the writer's tag stack balanced.
            using (HtmlTextWriter writer = new HtmlTextWriter(new System.IO.StringWriter(sb)))
            {
                this.AddHeader(writer);
                this.AddReportInfo(writer);
                this.AddSettingsOverview(writer);
                writer.WriteBreak();
                this.AddReport(writer);
                AddFooter(writer);
            }

            // Support files go into an UpdateReportFiles folder beside the report, matching the
            // relative links the page uses for the stylesheet and images.
            string subdir = Path.Combine(Path.GetDirectoryName(fileName),"UpdateReportFiles");
            Directory.CreateDirectory(subdir);

            // Index 0 is the report itself and indexes 1 to 8 are the support files; the CopyFile
            // calls below depend on this order.
            List<string> fileNames = new List<string>();
            fileNames.Add(fileName);
            fileNames.Add(Path.Combine(subdir, "style.css"));
            fileNames.Add(Path.Combine(subdir, "upscript.png"));
            fileNames.Add(Path.Combine(subdir, "minus.gif"));
            fileNames.Add(Path.Combine(subdir, "plus.gif"));
            fileNames.Add(Path.Combine(subdir, "debug.png"));
            fileNames.Add(Path.Combine(subdir, "error.png"));
            fileNames.Add(Path.Combine(subdir, "info.png"));
            fileNames.Add(Path.Combine(subdir, "warn.png"));
            this.CopyFile("UpdateReportFiles.style.css", fileNames[1]);
            this.CopyFile("UpdateReportFiles.upscript.png", fileNames[2]);
            this.CopyFile("UpdateReportFiles.minus.gif", fileNames[3]);
            this.CopyFile("UpdateReportFiles.plus.gif", fileNames[4]);
            this.CopyFile("UpdateReportFiles.debug.png", fileNames[5]);
            this.CopyFile("UpdateReportFiles.error.png", fileNames[6]);
            this.CopyFile("UpdateReportFiles.info.png", fileNames[7]);
            this.CopyFile("UpdateReportFiles.warn.png", fileNames[8]);
            // Written as UTF-8, matching the charset declared in the page head.
            System.IO.File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
            // Returns the report path followed by every support file it relies on.
            return fileNames;
        }

        /// <summary>
        /// Renders the log section: a clickable headline with a plus icon, then a table with one
        /// row per item. An item that carries an exception gets a second hidden row holding its
        /// details.
        /// </summary>
        private void AddReport(HtmlTextWriter writer)
        {
            // DIV

            writer.AddAttribute(HtmlTextWriterAttribute.Id, "reportItems");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Headline DIV with expandable picture
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "reportItemsHeadline");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "issuetitle");
            // The toggle functions come from the embedded toggle.js that AddHeader writes into the
            // page head.
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "$Toggle('reportItemsTable');changepicByName('reportItemsPic')");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Name, "reportItemsPic");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "expandera/kollaps");
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "changepic(event)");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "expandable");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "11");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "9");
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "UpdateReportFiles/plus.gif");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.WriteLine();
            writer.WriteLine("Loggmeddelanden");
            writer.RenderEndTag();
            writer.WriteLine();

            // Table
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "reportItemsTable");
            // Unlike the settings table, the log table starts expanded.
            writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:block;");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "infotable");
            writer.AddAttribute(HtmlTextWriterAttribute.Bordercolor, "white");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "98%");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            // Headers
            AddReportItemTableRow(writer, "header", false, 0, "Tid", "Objekt", "Meddelande");

            for (int i = 0; i < ReportItems.Count; i++)
            {
                ReportItem item = ReportItems[i];
                // Only items with an exception get a clickable row and a detail row.
                bool haschildren = (item.Exception != null);
                // Builds the 16x16 severity icon that goes before the time; for an Error item it
                // points to UpdateReportFiles/error.png with alt text error.
                string img = String.Format("<img class=\"icon\" src=\"UpdateReportFiles/{0}.png\" alt=\"{0}\" border=\"0\" height=\"16\" width=\"16\">",this.converttypetostring(item.Type));
                // Message text is HTML encoded and wrapped in pre. ReportableObject must not be
                // null here, or the name lookup throws.
                AddReportItemTableRow(writer, converttypetostring(item.Type), haschildren, i,
                    img + item.Timestamp.ToString("HH:mm:ss"), item.ReportableObject.Name, "<pre>" + HttpUtility.HtmlEncode(item.Message) + "</pre>"
                );

                // For the item at index 3, this emits tr id exceptionInfo3, hidden, which the
                // onclick of row 3 toggles.
                if (haschildren)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "exceptionInfo" + i);
                    writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:none");
                    writer.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                    writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "3");
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "exceptionInfo");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    // SQL Server errors get a prefix so they stand out from other exceptions.
                    if (item.Exception != null && item.Exception is System.Data.SqlClient.SqlException)
                    {
                        writer.WriteEncodedText("SQL Error: " + item.Exception.Message);
                    }
                    else
                    {
                        writer.WriteEncodedText(item.Exception.Message);
                    }
                    writer.WriteBreak();
                    writer.RenderBeginTag(HtmlTextWriterTag.Pre);
                    // Concatenating with an empty string writes an empty line instead of failing
                    // when StackTrace is null. WriteLineNoTabs keeps the writer's indentation out
                    // of the pre block.
                    writer.WriteLineNoTabs("" + item.Exception.StackTrace);
                    writer.RenderEndTag();
                    writer.RenderEndTag();
                    writer.WriteLine();
                    writer.RenderEndTag();
                    writer.WriteLine();
                }
            }
            // Closes the table, the reportItemsTable div and the reportItems div, in that order.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Writes one table row. Each column is written raw with Write, so callers pass ready HTML
        /// such as the icon img and the pre block, and any encoding must be done before. The count
        /// parameter names the paired detail row and icon: for count 5 the row toggles
        /// exceptionInfo5 and the first cell's image is named exceptionPic5.
        /// </summary>
        void AddReportItemTableRow(HtmlTextWriter html, string cssclass, bool haschildren, int count, params object[] cols)
        {
            // An onclick attribute must be added before RenderBeginTag for it to land on the tr.
            if (haschildren)
            {
                html.AddAttribute(HtmlTextWriterAttribute.Onclick, "$Toggle('exceptionInfo" + count + "');changepicByName('exceptionPic" + count + "')");
            }
            html.AddAttribute(HtmlTextWriterAttribute.Valign, "top");
            html.RenderBeginTag(HtmlTextWriterTag.Tr);
            bool first = true;
            foreach (object col in cols)
            {
                html.AddAttribute(HtmlTextWriterAttribute.Class, cssclass);
                html.RenderBeginTag(HtmlTextWriterTag.Td);
                if (haschildren)
                {
                    // Only the first cell gets the expand icon; first is cleared after each
                    // column.
                    if (first)
                    {
                        html.AddAttribute(HtmlTextWriterAttribute.Name, "exceptionPic" + count);
                        html.AddAttribute(HtmlTextWriterAttribute.Border, "0");
                        html.AddAttribute(HtmlTextWriterAttribute.Alt, "expandera/kollaps");
                        html.AddAttribute(HtmlTextWriterAttribute.Onclick, "changepic(event)");
                        html.AddAttribute(HtmlTextWriterAttribute.Class, "expandable");
                        html.AddAttribute(HtmlTextWriterAttribute.Height, "11");
                        html.AddAttribute(HtmlTextWriterAttribute.Width, "9");
                        html.AddAttribute(HtmlTextWriterAttribute.Src, "UpdateReportFiles/plus.gif");
                        html.RenderBeginTag(HtmlTextWriterTag.Img);
                        html.RenderEndTag();
                    }
                }
                html.Write(col.ToString());
                html.RenderEndTag();
                html.WriteLine();
                first = false;
            }
            html.RenderEndTag();
            html.WriteLine();
        }

        /// <summary>
        /// Renders the engine settings as a collapsible table, grouped by the Category attribute of
        /// each public property and sorted by category and then by display name. For example,
        /// Server and Database in one category give a category row followed by rows Database and
        /// Server.
        /// </summary>
        private void AddSettingsOverview(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "settings");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            // Headline DIV with expandable picture
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "settingHeadline");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "issuetitle");
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "$Toggle('settingsTable');changepicByName('settingsPic')");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Name, "settingsPic");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Alt, "expandera/kollaps");
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "changepic(event)");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "expandable");
            writer.AddAttribute(HtmlTextWriterAttribute.Height, "11");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "9");
            writer.AddAttribute(HtmlTextWriterAttribute.Src, "UpdateReportFiles/plus.gif");
            writer.RenderBeginTag(HtmlTextWriterTag.Img);
            writer.RenderEndTag();
            writer.WriteLine();
            writer.WriteLine("Inställningar");
            writer.RenderEndTag();
            writer.WriteLine();

            // Table
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "settingsTable");
            // Starts collapsed; clicking the headline expands it.
            writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:none;");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "infotable");
            writer.AddAttribute(HtmlTextWriterAttribute.Bordercolor, "white");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "2");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "98%");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "1");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            //row for title
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "header");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write("Namn");
            writer.RenderEndTag();
            writer.WriteLine();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "header");
            writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write("Värde");
            writer.RenderEndTag();
            writer.WriteLine();
            writer.RenderEndTag();
            writer.WriteLine();

            //titles
            
            List<string> titles = new List<string>();

            // First pass: collects distinct category names from every Category attribute on each
            // property, so a property with several categories adds each of them.
            foreach (PropertyInfo item in this.Settings.GetType().GetProperties())
            {
                var attr = item.GetCustomAttributes(typeof(System.ComponentModel.CategoryAttribute), false);
              
                if (attr.Length > 0)
                {                    
                    foreach (var a in attr)
                    {
                        string title = ((System.ComponentModel.CategoryAttribute)a).Category;
                        if (!titles.Contains(title))
                        {
                            titles.Add(title);
                        }
                    }
                }
            }

            // Ordinal sort is not requested, so categories are ordered with the current culture's
            // string comparison.
            titles.Sort();

            foreach (string title in titles)
            {
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "settingscategory");
                writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "");
                writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "2");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(title);
                writer.RenderEndTag();
                writer.WriteLine();
                writer.RenderEndTag();
                writer.WriteLine();

                SortedList<string, string> properties = new SortedList<string, string>();


                // Second pass, per category: takes only the first Category attribute of each
                // property, so a property with several categories is listed once, under its first
                // category. Properties without a category get an empty title and match only an
                // empty category name.
                foreach (PropertyInfo property in this.Settings.GetType().GetProperties())
                {
                    var attr = property.GetCustomAttributes(typeof(System.ComponentModel.CategoryAttribute), false);
                    string propertytitle = string.Empty;
                    if (attr.Length > 0)
                    {
                        propertytitle = ((System.ComponentModel.CategoryAttribute)attr[0]).Category;
                    }

                    if (propertytitle.Equals(title))
                    {
                        string name = property.Name;

                        // A DisplayName attribute replaces the property name as the row label and
                        // as the sort key.
                        var dn = property.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), false);
                        if (dn.Length > 0)
                        {
                            name = ((System.ComponentModel.DisplayNameAttribute)dn[0]).DisplayName;
                        }
                        
                        // SortedList.Add throws on a duplicate key, so two properties in one
                        // category must not share a display name. Each value is shown through
                        // ToString.
                        properties.Add(name, property.GetValue(this.Settings, null).ToString());
                    }
                }

                foreach (var property in properties)
                {
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);

                    // The same CSS class is used for the name cell and the value cell.
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "issuecontent");
                    writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(property.Key);
                    writer.RenderEndTag();
                    writer.WriteLine();
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "issuecontent");
                    writer.AddAttribute(HtmlTextWriterAttribute.Nowrap, "");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(property.Value);
                    writer.RenderEndTag();
                    writer.WriteLine();
                    writer.RenderEndTag();
                    writer.WriteLine();
                }
            }
            // Closes the table, the settingsTable div and the settings div.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        /// <summary>
        /// Adds a paragraph "Report generated [datetime]" to the writer
        /// </summary>
        /// <param name="writer">the HtmlTextWriter used to create the report</param>
        private void AddReportInfo(HtmlTextWriter writer)
        {
            // Attributes apply to the next tag opened, so the note class lands on the span inside
            // the paragraph, not on the paragraph itself.
            writer.RenderBeginTag(HtmlTextWriterTag.P);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "note");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            // The timestamp uses the current culture's default date and time format.
            writer.Write("Rapport genererad [" + DateTime.Now + "]");
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.WriteBreak();
            writer.WriteLine();
        }

        /// <summary>
        /// Adds the html header including css to the writer
        /// </summary>
        /// <param name="writer">the HtmlTextWriter used to create the report</param>
        private void AddHeader(HtmlTextWriter writer)
        {

            // retrieve the embedded toggle javascript
            string toggle = this.GetEmbeddedFileContents("UpdateReportFiles.toggle.js");

            // Settings.Database and Settings.Server are read here, so the title and the page
            // heading name the target database and server.
            string title = string.Format("Uppdateringsrapport för databas [{0}] på server [{1}]", Settings.Database ,Settings.Server);

            writer.RenderBeginTag(HtmlTextWriterTag.Html);
            writer.RenderBeginTag(HtmlTextWriterTag.Head);

            // Written as raw markup so the charset declaration is exact and matches the UTF-8 file
            // encoding.
            writer.Write("<META HTTP-EQUIV=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
            writer.WriteLine();

            writer.AddAttribute(HtmlTextWriterAttribute.Rel, "stylesheet");
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "UpdateReportFiles/style.css");
            writer.RenderBeginTag(HtmlTextWriterTag.Link);
            writer.RenderEndTag();
            writer.WriteLine();

            writer.RenderBeginTag(HtmlTextWriterTag.Title);
            writer.Write(title);
            writer.RenderEndTag();
            writer.WriteLine();

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
            writer.RenderBeginTag(HtmlTextWriterTag.Script);
            // Inlines the toggle script, so the page needs only the stylesheet and images from the
            // support folder.
            writer.Write(toggle);
            writer.RenderEndTag();
            
            // Closes head only; body is opened next and stays open until AddFooter.
            writer.RenderEndTag();
            writer.WriteLine();
            
            writer.RenderBeginTag(HtmlTextWriterTag.Body);
            writer.RenderBeginTag(HtmlTextWriterTag.H1);
            writer.Write(title);
            writer.RenderEndTag();
            writer.WriteLine();
        }

        /// <summary>
        /// Adds the html footer using the writer
        /// </summary>
        /// <param name="writer">the HtmlTextWriter used to create the report</param>
        private void AddFooter(HtmlTextWriter writer)
        {
            // Relies on every section in between having closed its own tags, so the two tags left
            // on the stack are body and html.
            writer.RenderEndTag(); // </body>
            writer.RenderEndTag(); // </html>
        }

        #endregion



        #region Misc. retrieval from assembly methods
        /// <summary>
        /// Reads a text resource embedded in this assembly. The prefix turns
        /// UpdateReportFiles.toggle.js into the manifest name
        /// Plugin.ScriptEngine.UpdateReportFiles.toggle.js. A missing resource yields a null
        /// stream, and the StreamReader constructor then throws.
        /// </summary>
        private string GetEmbeddedFileContents(string filename)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            filename = "Plugin.ScriptEngine." + filename;
            
                using (StreamReader textStreamReader = new StreamReader(assembly.GetManifestResourceStream(filename)))
                {
                    return textStreamReader.ReadToEnd();
                }
        }

        /// <summary>
        /// Copies an embedded resource to a file byte for byte, applying the same namespace prefix
        /// as GetEmbeddedFileContents. The whole resource is buffered in memory, sized from the
        /// stream length.
        /// </summary>
        private void CopyFile(string input, string destination)
        {
            input = "Plugin.ScriptEngine." + input;
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream resourceStream = assembly.GetManifestResourceStream(input))
            {
                byte[] buffer = new byte[resourceStream.Length];
                resourceStream.Read(buffer, 0, (int)resourceStream.Length);
                // Create truncates an older file at the destination.
                using (FileStream destinationFile = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Flush and Close inside the using block run before Dispose, which also closes
                    // the stream; the file is complete when this method returns.
                    destinationFile.Write(buffer, 0, buffer.Length);
                    destinationFile.Flush();
                    destinationFile.Close();
                }
            }
        }
#endregion

        #region  Event watchers
        /// <summary>
        /// The four handlers differ only in the severity they record. The sender is ignored and the
        /// source object is taken from the event arguments, which is the object whose name appears
        /// in the report.
        /// </summary>
        private void reportable_Debug(object sender, ReportableEventArgs e)
        {
            this.reportsomething(e.Message, e.ErrorException, e.ReportableObject, ReportItemType.Debug);
        }

        private void reportable_Error(object sender, ReportableEventArgs e)
        {
            this.reportsomething(e.Message, e.ErrorException, e.ReportableObject, ReportItemType.Error);
        }

        private void reportable_Info(object sender, ReportableEventArgs e)
        {
            this.reportsomething(e.Message, e.ErrorException, e.ReportableObject, ReportItemType.Info);
        }

        private void reportable_Warn(object sender, ReportableEventArgs e)
        {
            this.reportsomething(e.Message, e.ErrorException, e.ReportableObject, ReportItemType.Warn);
        }

#endregion
    }
}
