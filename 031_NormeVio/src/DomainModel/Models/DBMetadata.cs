/*
 * A key/value row mapped to a database table through DataBase attributes. ID is the column marked
 * as the primary key.
 */
using System;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
	[DataBase(DataBaseAttributeType.TABLE)]
	public class DBMetadata
	{
		[DataBase(DataBaseAttributeType.COLUMN)]
        [DataBase(DataBaseAttributeType.KEYS, "PRIMARY KEY")]
		public Int64 ID;

        [DataBase(DataBaseAttributeType.COLUMN)]
		public string Key;

        [DataBase(DataBaseAttributeType.COLUMN)]
        public string Value;
    }
}
