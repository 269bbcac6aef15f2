/*
 * Holds one check result as public fields and turns it into the dictionary shape that Json.Write
 * expects. ToJson writes the enums by name and the measured time through TimeUtil.Iso, copies the
 * evidence into a new list, converts each action through its own ToJson, and passes the same Data
 * dictionary through.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCHealthCheck.Core
{
    /// <summary>One result of a check, in plain language, with its evidence and the actions it offers.</summary>
    public sealed class Finding
    {
        public string CheckId;
        public string CheckVersion;
        public string Section;
        public string Key;
        public string Title;
        public FindingStatus Status;
        public Severity Severity;
        public string Summary;
        public string WhatWasChecked;
        public string NextStep;
        public DateTime MeasuredAtUtc;
        /// <summary>
        /// Evidence, Actions and Data start empty rather than null, so callers can add to them and
        /// ToJson can enumerate them without checks.
        /// </summary>
        public List<string> Evidence = new List<string>();
        public List<ProposedAction> Actions = new List<ProposedAction>();
        public Dictionary<string, object> Data = new Dictionary<string, object>();
        /// <summary>A self-contained task the user can copy, with the label of its copy button.</summary>
        public string CopyableTask;
        public string CopyableTaskLabel;

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "checkId", CheckId }, { "checkVersion", CheckVersion }, { "section", Section }, { "key", Key },
                { "title", Title }, { "status", Status.ToString() }, { "severity", Severity.ToString() },
                { "summary", Summary }, { "whatWasChecked", WhatWasChecked }, { "nextStep", NextStep },
                { "measuredUtc", TimeUtil.Iso(MeasuredAtUtc) },
                { "evidence", new List<object>(Evidence) },
                { "actions", Actions.Select(a => (object)a.ToJson()).ToList() },
                { "data", Data },
                { "copyableTask", CopyableTask }, { "copyableTaskLabel", CopyableTaskLabel }
            };
        }
    }
}
