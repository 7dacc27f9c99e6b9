/*
 * Turns the shared search dialog into a job picker. It names the display and search columns,
 * indents child jobs by a level worked out from the job number, shows header jobs in bold, and
 * stops header jobs from being chosen.
 */
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using System;
using System.Drawing;
using System.Windows.Forms;
using PriraTor.Connectors.MyobAccountRight.Library;
using PriraTor.Connectors.MyobAccountRight.OData;
using PriraTor.Connectors.MyobAccountRight.Library.Extensions;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Common;

namespace PriraTor.Connectors.MyobAccountRight.Forms
{
	internal partial class JobSearch_Form : BaseSearch_Form
	{
		const string NAME_FIELD = "Name";
		const string NUMBER_FIELD = "Number";
		const string CONTACT_FIELD = "Contact";
		const string DESCRIPTION_FIELD = "Description";

		public JobSearch_Form() : base() {
			InitializeComponent();
		}

		public override string[] DisplayMembers
		{
			get { return new string[] { NUMBER_FIELD, NAME_FIELD, CONTACT_FIELD, DESCRIPTION_FIELD }; }
		}

		public override string[] SearchMembers
		{
			get { return new string[] { NUMBER_FIELD, NAME_FIELD, DESCRIPTION_FIELD }; }
		}

		private static int GetJobLevel(Job job)
		{
			if (job == null)
				return 0;

			// The level is the length of the number once trailing zeros are removed; for example,
			// "12300" trims to "123", which gives level 3.
			return job.Number.TrimEnd(new char[] { '0' }).Length;
		}

		private static bool IsJobHeader(Job job)
		{
			if (job == null)
				return false;

			// IsHeader is nullable, and an unset flag counts as not a header.
			return job.IsHeader ?? false;
		}

		protected override void ItemAddedToGrid(object item, DataGridViewRow row)
		{
			var job = item as Job;

			// Only jobs with a parent are indented. A level-3 job gets (3-1)*4 = 8 spaces before
			// its number.
			if (job.ParentJob != null)
			{
				var indent = new string(' ', (GetJobLevel(job)-1)*4);
				row.Cells[NUMBER_FIELD].Value = indent + job.Number;
			}

			if (IsJobHeader(job))
			{
				foreach (var cell in row.Cells)
				{
					((DataGridViewCell)cell).Style.Font = BoldFont(row);
				}
			}
		}

		protected override bool CanSelectItem(object item)
		{
			// Header jobs are blocked. A null item counts as not a header, so it passes this
			// check.
			return !IsJobHeader((Job)item);
		}
	}
}
