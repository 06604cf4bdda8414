/*
 * Extends the shared base settings with the ELO source object, the Exchange target path and a
 * result cap, all parsed from command-line switches.
 */
using Microsoft.Exchange.WebServices.Data;
using Belveza;
using System;

namespace Belveza.Runtime.Wrappers.ExchangeWS.ExportImport.Import
{
    public class EWSMailUploaderConfig : EWSMailBaseConfig
    {
        public string SourceObjectId { get; set; }

        public string TargetFolderPath { get; set; }

        public int? MaxElements { get; set; } = 50000;

        public override void ReadArgs(string[] args)
        {
            base.ReadArgs(args);
            for (int i = 0; i < args.Length; i++)
            {
                String a = args[i];
                if (a.StartsWith("/")) a = a.Substring(1);
                if (a.StartsWith("-")) a = a.Substring(1);
                if (a.StartsWith("-")) a = a.Substring(1);
                // One leading slash and up to two dashes are stripped, so /max, -max and --max all
                // match; the value is the following argument, which ++i skips.
                if (a.equalsIgnoreCase("sourceobjectid")) SourceObjectId = args[++i];
                else if (a.equalsIgnoreCase("targetfolderpath")) TargetFolderPath = args[++i];
                else if (a.equalsIgnoreCase("max")) MaxElements = Convert.ToInt32(args[++i]);
            }
        }

    }
}
