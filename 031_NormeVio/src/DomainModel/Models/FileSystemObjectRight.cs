namespace NormeVio.DomainModel.Models
{
	/// <summary>
	/// Класс, хранящий информацию о доступах в облако
	/// для файла определенного сотрудника.
	/// </summary>
	public class FileSystemObjectRight
	{
		/// <summary>
		/// uid файла
		/// Свойство File
		/// </summary>
		public string FileUUID { get; set; }

		/// <summary>
		/// Ид привязки
		/// Свойство Attach
		/// </summary>
		public string AttachID { get; set; }

		/// <summary>
		/// ExternalRights - Тип доступа к файлу.
		/// </summary>
		public int ExternalRights { get; set; }

		/// <summary>
		/// CanEdit - Флаг возможности редактирования.
		/// </summary>
		public bool CanEdit { get; set; }

		/// <summary>
		/// Тот же столбец ExternalRights cконвертированный в int.
		/// Если значение ExternalRights равно 2 или больше, то AccessRightTypeAsInt = 3
		/// Значение 2 из БД устарело, раньше означало полный доступ на просмотр и редактирование.
		/// В облаке используются значения 0-просмотреть
		/// 1-редактировать 3-полный доступ
		/// </summary>
		public int AccessRightTypeAsInt
		{
			get
			{
				// The legacy value 2 and anything above it count as full access (3). Negative
				// values pass through unchanged.
				if (ExternalRights >= 2)
					return 3;

				return ExternalRights;
			}
		}

	}

}
