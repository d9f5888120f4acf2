using System;

namespace Lib {
    /// <summary>
    /// Атрибут для методов объектов используется при вызове метода для перемещения окна вперёд перед вызовом
    /// </summary>

    [AttributeUsage(AttributeTargets.Method)]
    public class BringToTopAttribute : Attribute {
        public int Duration { get; set; }
        public BringToTopAttribute() {
            // The default length of the bring-to-front effect is 2, in units this class does not
            // specify.
            Duration = 2;
        }
    }


}
