using System;

namespace Plugin.VideoCallService
{
    /// <summary>
    /// Клас содержащий информацию о форме
    /// </summary>
    public class FormInfo
    {
        /// <summary>
        /// Set to true only for the request that created the form, so that one caller alone handles
        /// its results.
        /// </summary>
        private bool owner;
        private InformerForm form;
        private String id;

        /// <summary>
        /// Конструктор
        /// </summary>
        public FormInfo(bool owner, InformerForm form, String id)
        {
            this.owner = owner;
            this.form = form;
            this.id = id;
        }

        /// <summary>
        /// Гетер для owner
        /// </summary>
        public bool Owner { get { return owner; } }

        /// <summary>
        /// Гетер для form
        /// </summary>
        public InformerForm Form { get { return form; } }

        /// <summary>
        /// Гетер для id
        /// </summary>
        public String Id { get { return id; } }
    }
} 
