/*
 * Texts of script format error messages. Each begins with its own code, so any displayed message
 * carries the code. E0000004 ends with a space, so a value appended to it stays separated.
 */
namespace Zalnovel.Parsing
{
    public static class Errors
    {
        public const string E0000001 = "E0000001 Нарушение формата UniText (нечетный отступ).";
        public const string E0000002 = "E0000002 Нарушение формата UniText (ошибка в иерархии - слишком большой отступ).";
        public const string E0000003 = "E0000003 Необходимо указать инструкцию.";
        public const string E0000004 = "E0000004 Неопознанная инструкция ";
        public const string E0000005 = "E0000005 Ошибка формата инструкции Receive - следует указать сообщение для приема.";
        public const string E0000006 = "E0000006 Ошибка формата инструкции Receive - указано неверное число сообщений для приема.";
        public const string E0000007 = "E0000007 Нарушение формата UniText (разрыв в теле скрипта. Инструкции далее исполняться не будут).";
        public const string E0000032 = "E0000032 Нарушение формата UniText";
    }
}
