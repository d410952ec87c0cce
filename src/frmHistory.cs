/*
 * Shows download history kept in the current user's registry under the DownloadList key, and lets
 * the user copy an entry's URL, open its folder, or delete one or all entries. The constructor
 * builds the grid columns and then calls LoadHistoryList, which decodes each registry value as
 * UTF-16 text, passes it to VideoDownloader.LoadDetail, and adds a row only when History is set.
 * Grid rows are tied to registry values by the hidden Id column, which both remove buttons use as
 * the value name. Failures in loading, painting, deleting and opening folders go to oErrorLog
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace YouTubeDownloader
{
    /// <summary>
    /// History displaying form
    /// </summary>
    public partial class frmHistory : Form
    {
        /// <summary>
        /// Shared by every handler here; the constructor sets its ClassName and copies
        /// Program.DisableLogging once, so later changes to that flag do not reach this form.
        /// </summary>
        private cErrorLog oErrorLog = new cErrorLog();

        #region Constructors
        /// <summary>
        /// History displaying form
        /// </summary>
        public frmHistory()
        {
            // Must run first, because the grid that the following lines configure is created
            // inside it.
            InitializeComponent();

            oErrorLog.ClassName = "frmHistory";
            oErrorLog.DisableLogging = Program.DisableLogging;

            // Add columns
            gvDownloadList.Columns.Add("VideoUrl", Properties.Resources.History_colVideoUrl);
            // The first argument of each Add is the column name that every Cells[...] and
            // Columns[...] lookup in this form uses, so a rename here must be matched at each
            // lookup.
            gvDownloadList.Columns.Add("VideoTitle", Properties.Resources.History_colVideoTitle);
            gvDownloadList.Columns.Add("Quality", Properties.Resources.History_colQuality);
            gvDownloadList.Columns.Add("ImagePath", Properties.Resources.History_colImagePath);
            gvDownloadList.Columns.Add("nSize", Properties.Resources.History_colSize);
            gvDownloadList.Columns.Add("Downloaded", Properties.Resources.History_colDownloaded);
            gvDownloadList.Columns.Add("Progress", Properties.Resources.History_colProgress);
            gvDownloadList.Columns.Add("Status", Properties.Resources.History_colStatus);
            gvDownloadList.Columns.Add("Id", Properties.Resources.History_colId);
            gvDownloadList.Columns.Add("FileName", Properties.Resources.History_colFileName);

            // Hide columns
            gvDownloadList.Columns["VideoUrl"].Visible = false;
            // The hidden columns only carry data for the buttons and the painter; the user sees
            // VideoTitle, Quality, nSize and Status.
            gvDownloadList.Columns["Id"].Visible = false;
            gvDownloadList.Columns["ImagePath"].Visible = false;
            gvDownloadList.Columns["FileName"].Visible = false;
            gvDownloadList.Columns["Progress"].Visible = false;
            gvDownloadList.Columns["Downloaded"].Visible = false;

            // Column width
            gvDownloadList.Columns["VideoTitle"].Width = 217;
            gvDownloadList.Columns["nSize"].Width = 80;
            gvDownloadList.Columns["Downloaded"].Width = 80;

            // Runs after the columns exist because rows are filled by column name; its result is
            // not used, and a missing key just leaves the grid empty.
            LoadHistoryList();
        }
        #endregion

        /// <summary>
        /// Load history list from registry
        /// </summary>
        private bool LoadHistoryList()
        {
            // Becomes true only when the key opened and every value was read without an exception;
            // a missing key returns false.
            bool ReturnState = false;
            string sDownloadDetail = string.Empty;
            RegistryKey oRegistryKey = null;

            try
            {
                // Opened read-only; OpenSubKey gives null rather than throwing when the key does
                // not exist.
                oRegistryKey = Registry.CurrentUser.OpenSubKey(string.Format("{0}\\DownloadList",  Program.sRegistryLocation));
                if (oRegistryKey != null)
                {
                    foreach (string sValueName in oRegistryKey.GetValueNames())
                    {
                        // Null when the value disappeared between listing the names and reading
                        // it, so that name is skipped.
                        object oValue = oRegistryKey.GetValue(sValueName);
                        if (oValue != null)
                        {
                            byte[] bytevalue;

                            // The cast expects a binary value; any other kind throws, which ends
                            // the whole loop, keeps the rows already added, logs the message and
                            // leaves ReturnState false.
                            bytevalue = (byte[])oValue;
                            // Encoding.Unicode is UTF-16 little-endian, so the stored bytes must
                            // have been written in that encoding for LoadDetail to parse them.
                            sDownloadDetail = Encoding.Unicode.GetString(bytevalue);

                            VideoDownloader oVideoDownloader = new VideoDownloader();
                            oVideoDownloader.LoadDetail(sDownloadDetail);

                            // Entries whose History flag is false are left out of the grid, and so
                            // are never touched by the remove buttons either.
                            if (oVideoDownloader.History)
                            {
                                // Appends one empty row; because AllowUserToAddRows is false there
                                // is no placeholder row, so RowCount - 1 in the following lines is
                                // always this new row.
                                gvDownloadList.RowCount += 1;

                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["VideoUrl"].Value = oVideoDownloader.Videourl;
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["VideoTitle"].Value = gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["VideoUrl"].Value;
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Quality"].Value = oVideoDownloader.Quality;
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Status"].Value = oVideoDownloader.Status;
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Id"].Value = oVideoDownloader.Id;
                                
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["VideoTitle"].Value = oVideoDownloader.VideoTitle;
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["ImagePath"].Value = oVideoDownloader.ImagePath;
                                // Shows the expected total size in megabytes as produced by
                                // Program.GetMBFromBytes.
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["nSize"].Value = string.Format("{0} MB", Program.GetMBFromBytes(oVideoDownloader.FileSize));
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["FileName"].Value = oVideoDownloader.FileName;

                                // For any entry that is not stopped, the partial file on disk is
                                // measured to show how much has arrived.
                                if (oVideoDownloader.DownloadState != VideoDownloader.enumDownloadState.Stopped)
                                {
                                    if (!string.IsNullOrEmpty(oVideoDownloader.FileName))
                                    {
                                        if (File.Exists(oVideoDownloader.FileName))
                                        {
                                            FileInfo oFileInfo = new FileInfo(oVideoDownloader.FileName);
                                            gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Downloaded"].Value = string.Format("{0} MB", Program.GetMBFromBytes(oFileInfo.Length));

                                            if (oVideoDownloader.FileSize > 0)
                                            {
                                                // Percent of the expected size already on disk: a
                                                // 5,242,880-byte file against a FileSize of
                                                // 10,485,760 gives 50. The FileSize check avoids a
                                                // division by zero when the size is unknown.
                                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Progress"].Value = System.Convert.ToInt32((oFileInfo.Length * 100) / oVideoDownloader.FileSize);
                                            }

                                            oFileInfo = null;
                                        }
                                    }

                                    // A download cannot be running inside this form, so a stored
                                    // Downloading state is shown as paused; only the local object
                                    // and the Status cell change, and nothing is written back to
                                    // the registry.
                                    if (oVideoDownloader.DownloadState == VideoDownloader.enumDownloadState.Downloading)
                                    {
                                        oVideoDownloader.DownloadState = VideoDownloader.enumDownloadState.Paused;
                                        gvDownloadList.Rows[gvDownloadList.RowCount - 1].Cells["Status"].Value = Properties.Resources.History_DownloadPaused;
                                    }
                                }

                                // Clears the selection on each added row so no entry starts
                                // selected by the load itself.
                                gvDownloadList.Rows[gvDownloadList.RowCount - 1].Selected = false;
                            }
                        }
                    }

                    // Reached only when every value was processed; the close here is repeated in
                    // finally for the exception path.
                    ReturnState = true;
                    oRegistryKey.Close();
                    oRegistryKey = null;
                }
            }
            catch (Exception ex)
            {
                oErrorLog.Write("LoadHistoryList", ex.Message);
            }
            finally
            {
                // Closes the key when an exception skipped the close inside the try.
                if (oRegistryKey != null)
                {
                    oRegistryKey.Close();
                    oRegistryKey = null;
                }
            }

            return ReturnState;
        }

        /// <summary>
        /// On cell painting event
        /// </summary>
        private void gvDownloadList_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            try
            {
                // RowIndex -1 is the header row; only Progress cells holding a value are
                // custom-painted, every other cell paints normally.
                if (e.RowIndex != -1 && e.ColumnIndex == gvDownloadList.Columns["Progress"].Index && e.Value != null)
                {
                    Rectangle rect = e.CellBounds;

                    // Draw progressbar
                    ProgressBarRenderer.DrawHorizontalBar(e.Graphics, rect);

                    // Get value and draw progress bar value
                    int nValue = System.Convert.ToInt32(e.Value.ToString());
                    // Scales the percentage to pixels, for example 50 in a 120-pixel cell gives
                    // 60.
                    int nWidth = System.Convert.ToInt32(nValue * ((double)rect.Width / 100));
                    // Inset one pixel top and bottom so the chunks sit inside the frame drawn by
                    // DrawHorizontalBar.
                    Rectangle rectValue = new Rectangle(rect.X, rect.Y + 1, nWidth, rect.Height - 2);
                    ProgressBarRenderer.DrawHorizontalChunks(e.Graphics, rectValue);

                    // Stops the grid from drawing its default content over the bar.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                // A value that does not convert to an integer lands here with Handled still false,
                // so the grid then paints the cell its default way.
                oErrorLog.Write("gvDownloadList_CellPainting", ex.Message);
            }
        }

        /// <summary>
        /// Copy url button click event
        /// </summary>
        private void btnCopyUrl_Click(object sender, EventArgs e)
        {
            // MultiSelect is false, so SelectedRows[0] is the only selected row.
            if (gvDownloadList.SelectedRows.Count > 0)
            {
                Clipboard.SetText(System.Convert.ToString(gvDownloadList.SelectedRows[0].Cells["VideoUrl"].Value));
                MessageBox.Show(Properties.Resources.History_UrlCopied, Program.sApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Remove button click event
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            if (gvDownloadList.SelectedRows.Count > 0)
            {
                if (MessageBox.Show(Properties.Resources.History_AreYouSure, Program.sApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                {
                    RegistryKey oRegistryKey = null;

                    try
                    {
                        // The second argument opens the key writable, which DeleteValue requires.
                        oRegistryKey = Registry.CurrentUser.OpenSubKey(string.Format("{0}\\DownloadList", Program.sRegistryLocation), true);
                        if (oRegistryKey != null)
                        {
                            // The Id cell is used as the registry value name, so an entry's Id is
                            // expected to match its name under DownloadList. An absent name is
                            // already gone, so DeleteValue is told not to throw for it.
                            oRegistryKey.DeleteValue(System.Convert.ToString(gvDownloadList.SelectedRows[0].Cells["Id"].Value), false);
                            oRegistryKey.Close();
                            oRegistryKey = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        oErrorLog.Write("LoadHistoryList", ex.Message);
                    }
                    finally
                    {
                        if (oRegistryKey != null)
                        {
                            oRegistryKey.Close();
                            oRegistryKey = null;
                        }
                    }

                    // Runs after the try block, so the row leaves the grid whether or not the key
                    // opened or the delete succeeded.
                    gvDownloadList.Rows.Remove(gvDownloadList.SelectedRows[0]);
                }
            }
        }

        /// <summary>
        /// Remove all button click event
        /// </summary>
        private void btnRemoveAll_Click(object sender, EventArgs e)
        {
            // With no rows there is nothing to confirm or delete.
            if (gvDownloadList.Rows.Count > 0)
            {
                if (MessageBox.Show(Properties.Resources.History_AreYouSureClear, Program.sApplicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                {
                    RegistryKey oRegistryKey = null;

                    try
                    {
                        oRegistryKey = Registry.CurrentUser.OpenSubKey(string.Format("{0}\\DownloadList",  Program.sRegistryLocation), true);
                        if (oRegistryKey != null)
                        {
                            // Only rows in the grid are deleted, so registry values whose History
                            // flag was false stay in the registry.
                            foreach (DataGridViewRow oRow in gvDownloadList.Rows)
                            {
                                // A missing value is skipped, so the deletes after it still run.
                                oRegistryKey.DeleteValue(System.Convert.ToString(oRow.Cells["Id"].Value), false);
                            }

                            oRegistryKey.Close();
                            oRegistryKey = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        oErrorLog.Write("LoadHistoryList", ex.Message);
                    }
                    finally
                    {
                        if (oRegistryKey != null)
                        {
                            oRegistryKey.Close();
                            oRegistryKey = null;
                        }
                    }

                    // As with single removal, the grid is cleared even if opening the key or a
                    // delete failed.
                    gvDownloadList.Rows.Clear();
                }
            }
        }

        /// <summary>
        /// Open Folder button click event
        /// </summary>
        private void btnOpenFolder_Click(object sender, EventArgs e)
        {
            // The FileName cell is hidden but holds the full path of the downloaded file.
            if (gvDownloadList.SelectedRows.Count > 0)
            {
                string sDownloadDirectory = string.Empty;

                if (gvDownloadList.SelectedRows[0].Cells["FileName"].Value != null && !string.IsNullOrEmpty(System.Convert.ToString(gvDownloadList.SelectedRows[0].Cells["FileName"].Value)))
                {
                    sDownloadDirectory = System.Convert.ToString(gvDownloadList.SelectedRows[0].Cells["FileName"].Value);
                    // Keeps only the folder part, for example a path ending in "Videos\clip.flv"
                    // becomes the path ending in "Videos".
                    sDownloadDirectory = Path.GetDirectoryName(sDownloadDirectory);
                    // A folder that was moved or deleted, or a shell that can't open it, is logged
                    // and leaves the window open.
                    try
                    {
                        System.Diagnostics.Process.Start(sDownloadDirectory);
                    }
                    catch (Exception ex)
                    {
                        oErrorLog.Write("btnOpenFolder_Click", ex.Message);
                    }
                }
            }

        }
    }
}
