using System;
using System.Runtime.InteropServices;

namespace PrepareFilesForProcessing
{
    /// <summary>
    /// Класс-обертка для работы с MAPI API.
    /// </summary>
    public class MAPI
    {
        // встроенное содержимое атачментов
        private const string PR_ATTACH_CONTENT_ID_str = @"http://schemas.microsoft.com/mapi/proptag/0x3712001E";
        /// <summary>
        /// The 001E suffix is the ANSI string type and 001F the Unicode one; both variants are read
        /// because a message may carry either.
        /// </summary>
        private const string PR_ATTACH_CONTENT_ID_W_str = @"http://schemas.microsoft.com/mapi/proptag/0x3712001F";

        // PR_ATTACH_FLAGS, указывает, является ли атачмент inline
        private const string PR_ATTACH_FLAGS_str = @"http://schemas.microsoft.com/mapi/proptag/0x37140003";

        // Если 0x4, то атачмент является ссылкой на другой атачмент
        // например, если письмо является ответом на другое, то исходное можно будет
        // найти в атачментах с таким флагом
        private const string PR_ATTACH_METHOD_str = @"http://schemas.microsoft.com/mapi/proptag/0x37050003";


        // PR_ATTACH_CONTENT_LOCATION для атачментов с флагом PR_ATTACH_FLAGS 0x4
        private const string PR_ATTACH_CONTENT_LOCATION_str = @"http://schemas.microsoft.com/mapi/proptag/0x3713001E";
        private const string PR_ATTACH_CONTENT_LOCATION_W_str = @"http://schemas.microsoft.com/mapi/proptag/0x3713001F";

        [DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = CharSet.Ansi)]
        public static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);

        [DllImport("MAPI32.DLL", EntryPoint = "MAPIFreeBuffer@4", CharSet = CharSet.Ansi)]
        public static extern void MAPIFreeBuffer(IntPtr lpBuffer);


        /// <summary>
        /// Проверяет, является ли атачмент встроенным (inline).
        /// </summary>
        /// <param name="att">Атачмент.</param>
        /// <returns>Истина, если встроенный, иначе - ложь.</returns>
        public static Boolean IsEmbbededAtt(Microsoft.Office.Interop.Outlook.Attachment att)
        {
            // Stays false unless both tags of one string variant are non-empty.
            Boolean flag = false;
            // GetProperty throws when a property is absent. Each read has its own try, so a tag
            // missing in one variant reads as empty and the other variant still counts.
            try
            {                
            string pidContentId = "", pidContentIdw = "", pidContentLoc = "", pidContentLocw = "";
            try { pidContentId = att.PropertyAccessor.GetProperty(PR_ATTACH_CONTENT_ID_str).ToString(); } catch { }
            try { pidContentIdw = att.PropertyAccessor.GetProperty(PR_ATTACH_CONTENT_ID_W_str).ToString(); } catch { }

            try { pidContentLoc = att.PropertyAccessor.GetProperty(PR_ATTACH_CONTENT_LOCATION_str).ToString(); } catch { }
            try { pidContentLocw = att.PropertyAccessor.GetProperty(PR_ATTACH_CONTENT_LOCATION_W_str).ToString(); } catch { }

            // ограничение на значения обоих тегов нужно, чтобы исключить
            // метод-ссылку, который устанавливает второй тег (см. выше)
            if ((pidContentId != "" && pidContentLoc != "") ||
                (pidContentIdw != "" && pidContentLocw != ""))
            {                
                flag = true;
            }
                
            }
            catch
            {
            }
            return flag;
        }
        





    }
}
