namespace NormeVio.DomainModel.Models
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	/// <summary>
	/// Класс, представляющий элемент базы данных DeltaItem.
	/// Для десериализации ответа от ws.historyDB
	/// </summary>
	public class DeltaItem
	{
		public static bool IsEmptyValue(string value)
		{
			// Treats null, the empty string and the literal text null, with or without quotes and
			// in any letter case, as absent values.
			return string.IsNullOrEmpty(value) || value.ToLower() == "null" || value.ToLower() == "\"null\"";
		}

		public DateTime? ModifyDate { get; set; }
		
		public string Object_UUID { get; set; }

		public long? Size { get; set; }
		
		public string RangeMD5 { get; set; }
		
		public string File_UUID { get; set; }
		
		public bool? Deleted { get; set; }
		
		public string Name { get; set; }
		
		public string ParentObject_UUID { get; set; }


		/// <summary>
		/// Данный индексатор используется при переборе всех полей в цикле.
		/// </summary>
		public string this[string key]
		{
			get
			{
				// The key names are the server field names from GetAllFields, not the property
				// names. For example, "Object" maps to Object_UUID and "MD5" to RangeMD5. An
				// unknown key returns null.
				if (IsModifyDateField(key))
				{
					if (ModifyDate == null)
						return null;

					// The date is formatted with the current culture, so the text may not match
					// what the setter parsed.
					return this.ModifyDate.ToString();
				}

				if (IsObject_UUIDField(key))
				{
					if (this.Object_UUID == null)
						return null;

					return this.Object_UUID.ToString();
				}

				if (IsSizeField(key))
				{
					if (this.Size == null)
						return null;

					return this.Size.ToString();
				}

				if (IsRangeMD5Field(key))
				{
					if (this.RangeMD5 == null)
						return null;

					return this.RangeMD5.ToString();
				}

				if (IsFile_UUIDField(key))
				{
					if (this.File_UUID == null)
						return null;

					return this.File_UUID.ToString();
				}

				if (IsDeletedField(key))
				{
					if (this.Deleted == null)
						return null;

					return this.Deleted.ToString();
				}

				if (IsNameField(key))
				{
					if (this.Name == null)
						return null;

					return this.Name.ToString();
				}

				if (IsParentObject_UUIDField(key))
				{
					if (this.ParentObject_UUID == null)
						return null;

					return this.ParentObject_UUID.ToString();
				}

				return null;
			}
			
			set
			{
				if (IsModifyDateField(key))
				{
					DateTime possibleModifyDate;
					// Empty or unparsable text resets the field to null rather than keeping the
					// old value. Parsing uses the current culture.
					if (!(IsEmptyValue(value)) &&
						DateTime.TryParse(value, out possibleModifyDate))
					{
						this.ModifyDate = possibleModifyDate;
					}
					else
					{
						this.ModifyDate = null;
					}
				}

				if (IsObject_UUIDField(key))
				{
					// String fields store the raw value, even the text null. Only the typed fields
					// go through IsEmptyValue.
					this.Object_UUID = value;
				}

				if (IsSizeField(key))
				{
					long possibleSize;
					if (!(IsEmptyValue(value)) &&
						long.TryParse(value, out possibleSize))
					{
						this.Size = possibleSize;
					}
					else
					{
						this.Size = null;
					}
				}

				if (IsRangeMD5Field(key))
				{
					this.RangeMD5 = value;
				}

				if (IsFile_UUIDField(key))
				{
					this.File_UUID = value;
				}

				if (IsDeletedField(key))
				{
					Boolean possibleDeleted;
					if (!(IsEmptyValue(value)) &&
						Boolean.TryParse(value, out possibleDeleted))
					{
						this.Deleted = possibleDeleted;
					}
					else
					{
						this.Deleted = null;
					}
				}

				if (IsNameField(key))
				{
					this.Name = value;
				}

				if (IsParentObject_UUIDField(key))
				{
					this.ParentObject_UUID = value;
				}
			}
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем модификации.
		/// </summary>
		public bool IsModifyDateField(string fieldName)
		{
			return fieldName == "ModifyDate";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем имени объекта.
		/// </summary>
		public bool IsObject_UUIDField(string fieldName)
		{
			return fieldName == "Object";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем размера.
		/// </summary>
		public bool IsSizeField(string fieldName)
		{
			return fieldName == "Size";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем MD5 имя файла.
		/// </summary>
		public bool IsRangeMD5Field(string fieldName)
		{
			return fieldName == "MD5";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем имени ресурса.
		/// </summary>
		public bool IsFile_UUIDField(string fieldName)
		{
			return fieldName == "File";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем Deleted.
		/// </summary>
		public bool IsDeletedField(string fieldName)
		{
			return fieldName == "Deleted";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем Name.
		/// </summary>
		public bool IsNameField(string fieldName)
		{
			return fieldName == "Name";
		}

		/// <summary>
		/// Метод определяет является ли данное поле полем имени папки родителя.
		/// </summary>
		public bool IsParentObject_UUIDField(string fieldName)
		{
			return fieldName == "ParentObject";
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			var keys = GetAllFields();
			foreach (var key in keys)
			{
				// The indexer is used for every field name, so null values print as empty after
				// the colon.
				sb.Append(string.Format("{0}:{1}; ", key, this[key]));
			}
			sb.Append("}");
			return sb.ToString();
		}
		
		/// <summary>
		/// Метод возвращает список всех полей элемента истории изменений.
		/// </summary>
		public static List<string> GetAllFields()
		{
			// This list must match the names the Is…Field methods check, or the indexer will skip
			// fields.
			return new List<string>() {
				"ModifyDate",
				"Object",
				"Size",
				"MD5",
				"File",
				"Deleted",
				"Name",
				"ParentObject"
			};
		}
	}
}
