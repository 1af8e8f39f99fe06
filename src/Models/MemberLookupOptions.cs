/*
 * Supplies a lookup control with membership users. GetData lists the users stored in the
 * repository named by RepositoryName, optionally filtered by the search text. The text shown for a
 * listed item or for a selected value is the user's UserName.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Web;
using Elvavex.Web.Components.Editable;
using Elvavex.Web.Services;
using Microsoft.JSInterop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace Elvavex.Membership.Models
{
	public class MemberLookupOptions : LookupOptions
	{
		public override Task<IEnumerable> GetData(string search)
		{
			using (var ctx = RepositoryDbContext.Create(RepositoryName))
			{
				var exp = ctx.Set<MembershipUser>().AsQueryable();
				if (!string.IsNullOrEmpty(search))
				{
					// Both sides are lowered and the search is trimmed, so a search of " Ab "
					// matches a UUID such as "xABy".
					search = search.Trim().ToLower();
					exp = exp.Where(it => it.UUID.ToLower().Contains(search));
				}
				// The query runs here with ToList, while the context from the using block is still
				// open.
				return Task.FromResult<IEnumerable>(exp.ToList());
			}
		}

		public override string GetLookupText(object item)
		{
			return ((MembershipUser)item).UserName;
		}

		public override Task<string> GetSelectedText(object selectedValue)
		{
			// A new user carrying only the selected UUID is resolved through AsActual(false); when
			// that yields null, the selected text is null too.
			var dummy = new MembershipUser();
			dummy.UUID = (string)selectedValue;
			return Task.FromResult(dummy.AsActual(false)?.UserName);
		}
	}
}
