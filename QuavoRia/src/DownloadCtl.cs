/*
 * Holds shared download state codes, DL_NONE through DL_PAUSED, and the Thai user-facing status
 * and button texts for pausing, resuming and cancelling, all as compile-time constants.
 */
namespace QuavoRia
{
    public static class DownloadCtl
    {
        /// <summary>
        /// The codes are plain ints from 0 to 3 rather than an enum, so any int field or property
        /// can carry them.
        /// </summary>
        public const int DL_NONE = 0;
        public const int DL_RUNNING = 1;
        public const int DL_STOPPING = 2;
        public const int DL_PAUSED = 3;

        public const string T_PAUSED = "หยุดดาวน์โหลดชั่วคราว กดดาวน์โหลดต่อเพื่อโหลดต่อจากเดิม";
        public const string T_CANCELLED = "ยกเลิกการดาวน์โหลดแล้ว (โหลดต่อจากเดิมได้เมื่อกดอีกครั้ง)";
        public const string T_PAUSING = "กำลังหยุดดาวน์โหลดชั่วคราว...";
        public const string T_CANCELLING = "กำลังยกเลิกการดาวน์โหลด...";
        public const string T_BTN_PAUSE = "หยุดชั่วคราว";
        public const string T_BTN_RESUME = "ดาวน์โหลดต่อ";
        public const string T_BTN_CANCEL = "ยกเลิก";
    }
}
