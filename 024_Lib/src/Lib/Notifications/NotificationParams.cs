namespace Lib.Notifications
{
	using Json;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Параметры нотификации, которые передаются как string в notificationCenter
	/// </summary>
	class NotificationParams
	{
		/// <summary>
		/// Filled from the params JSON. Fields that are absent or of the wrong JSON type keep their
		/// defaults, so Sender, Document and AttachedFiles stay null when their keys are missing.
		/// </summary>
		public string Id;
		public string Link;       // Ссылка, на которую переходит пользователь при нажатии по уведомлению
		public NotificationSender Sender;
		public NotificationDocument Document;
		public List<NotificationDocument> AttachedFiles;
		public string IconLink;
		/// <summary>
		/// -1 stays the value when the JSON carries no Badge number.
		/// </summary>
		public int Badge = -1; // Число на плашке
		public int ThemeMessagesCount;
		public string ThemeId;
		public NotificationRender Render;

		/// <summary>
		/// Отправитель нотификации
		/// </summary>
		public class NotificationSender
		{
			public string Id;
			/// <summary>
			/// -1 stays the value when the JSON carries no Face number.
			/// </summary>
			public int Face = -1; // Face, см. NOTIFICATION_FACE
			public string Name;
			public string Department;
		}

		/// <summary>
		/// Нетрадиционный способ отображения нотификации
		/// </summary>
		public class NotificationRender
		{
			/// <summary>
			/// 1-я строка карточки
			/// </summary>
			public NotificationRenderHeader1 Header1;

			/// <summary>
			/// 2-я строка карточки
			/// </summary>
			public string Header2;

			/// <summary>
			/// 3-я строка карточки (либо Text, либо Comment)
			/// </summary>
			public string Text;

			/// <summary>
			/// Подпись снизу
			/// </summary>
			public string Details;

			/// <summary>
			/// 3-я строка карточки (либо Text, либо Comment) 
			/// </summary>
			public NotificationRenderComment Comment;

			/// <summary>
			/// Надпись на плашке
			/// </summary>
			public NotificationRenderResult Result;

			/// <summary>
			/// 1-я строка карточки
			/// </summary>
			public class NotificationRenderHeader1
			{
				public enum HEADER1_TYPE { UNDEFINED, ACCENT, NOT_ACCENT }

				public string Text;
				public int Type;     
			}

			/// <summary>
			/// 3-я строка карточки (либо Text, либо Comment) 
			/// </summary>
			public class NotificationRenderComment
			{
				/// <summary>
				/// NEUTRAL is pinned to 2, so NEGATIVE is 3 and there is no member with value 1.
				/// </summary>
				public enum COMMENT_STATUS { UNDEFINED, NEUTRAL = 2, NEGATIVE }

				public string Text;
				public int Status;  
			}

			/// <summary>
			/// Надпись на плашке
			/// </summary>
			public class NotificationRenderResult
			{
				public enum RESULT_IMPORTANT { UNDEFINED, IMPORTAN }
				public enum RESULT_STATUS { UNDEFINED, SUCCESS, NEUTRAL, NEGATIVE }

				public string Version;                    
				public int Important;                           
				public string Text;
				public int Status;                   
				public DateTime Term = new DateTime();
			}
		}
	}
}
