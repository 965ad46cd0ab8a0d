using System;

namespace OneDriveClassifier
{
    public class SPUser : ICloneable
    {
        public string UserName { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// A shallow copy is enough because the only state is immutable strings.
        /// </summary>
        public Object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
