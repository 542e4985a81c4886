/*
 * Data handed to the warning dialog: the warnings to show, plus the Remember and CanRemember
 * flags.
 */
using EvtaNia.Models;
using System.Collections.Generic;

namespace EvtaNia.Storage
{
    public class WarningDialogStorage
    {
        public List<WarningModel> Warnings { get; set; }
        public bool Remember { get; set; }
        public bool CanRemember { get; set; }
    }
}
