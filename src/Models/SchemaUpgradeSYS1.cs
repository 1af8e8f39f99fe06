/*
 * Upgrades the MembershipUser schema from version 0 to 1 by adding the MembershipUUID column to
 * the repository table as a nullable column of the SQL type the helper chooses.
 */
using Elvavex.Contents;
using System;
using System.Linq;

namespace Elvavex.Membership.Models
{
	public class SchemaUpgradeSYS1 : IVersionUpgrade
	{
		public bool SystemVersion => true;

		public int FromVersion => 0;

		public int ToVersion => 1;

		public void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper)
		{
			var column = schema.AllColumns.FirstOrDefault(it => it.Name == nameof(MembershipUser.MembershipUUID));

			try
			{
				// The table name joins the repository and schema names; for example, "base" and
				// "MembershipUser" give [base.MembershipUser].
				Helpers.SqlHelpers.ExecRepositorySql(schema.RepositoryName, new[]
				{
					$"ALTER TABLE [{schema.RepositoryName}.{schema.Name}]  ADD [{column.Name}] {helper.GetSqlType(column)} NULL",
				});
			}
			catch (Exception ex)
			{
				// A failure of the statement is logged and not rethrown, so the upgrade returns
				// normally.
				Helpers.LogHelper.LogException<SchemaUpgradeSYS1>(ex);
			}
		}
	}
}
