/*
 * Holds a thumbnail path for a conversion task and a link to the previous item. When this item's
 * file is not on disk, the nearest earlier thumbnail that exists is shown instead.
 */
using PrideVex;
using BBLogLibraryCore;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VCUtils;

namespace VideoConverterUI
{
    public class ThumbUIItem
    {
        ThumbUIItem prev;
        Data.ConversionTaskItem task;
        string source;

        /// <summary>
        /// Checks this item's file first, then walks the prev chain back and returns the first
        /// existing path, or null if none exists. The disk is checked again on every read.
        /// </summary>
        public string Source
        {
            get
            {
                if (File.Exists(source))
                    return source;
                else
                {
                    var cur = prev;
                    while (cur != null)
                    {
                        if (File.Exists(cur.source))
                        {
                            return cur.source;
                        }
                        cur = cur.prev;
                    }

                    return null;
                }
            }
        }

        public ThumbUIItem(string source, ThumbUIItem prev, Data.ConversionTaskItem task)
        {
            this.source = source;
            this.prev = prev;
            this.task = task;
        }
    }
}
