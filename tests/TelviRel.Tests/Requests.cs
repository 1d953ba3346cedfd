/*
 * Builds simulator XML requests by plain string concatenation with no escaping, so arguments
 * containing markup characters would change the document structure. Every request begins with the
 * same Header.
 */
namespace TelviRel.Tests
{
    /// <summary>Requests as the simulator sends them.</summary>
    public static class Requests
    {
        public const string Header = "<HWID>HW-0001</HWID><SERIAL_NUMBER>SN-0001</SERIAL_NUMBER><SW_TYPE>1</SW_TYPE>";

        /// <summary>
        /// With the default empty identifiers the request carries no student at all, which
        /// LoginTests sends as the bare initial login.
        /// </summary>
        public static string Login(string identifiers = "")
        {
            return "<LOGIN_REQUEST>" + Header + identifiers + "</LOGIN_REQUEST>";
        }

        public static string SessionBegin(int exerciseId = 101, string vehicle = "turismo")
        {
            // Always uses the same student CPF and sends 0 for both the session id and the
            // instructor id.
            return "<SESSION_BEGIN_REQUEST>" + Header + "<STUDENT_CPF>11122233344</STUDENT_CPF><SESSION_ID>0</SESSION_ID><INSTRUCTOR_ID>0</INSTRUCTOR_ID>" +
                "<EXERCISE_ID>" + exerciseId + "</EXERCISE_ID><VEHICLE_TYPE>" + vehicle + "</VEHICLE_TYPE></SESSION_BEGIN_REQUEST>";
        }

        public static string SessionEnd(string sessionId)
        {
            // Whatever sessionId is given, the lecture result always reports exercise 101 with a
            // score of 80 out of 100 and 3 stars.
            return "<SESSION_END_REQUEST>" + Header + "<STUDENT_CPF>11122233344</STUDENT_CPF><SESSION_ID>" + sessionId + "</SESSION_ID><INSTRUCTOR_ID>0</INSTRUCTOR_ID>" +
                "<LECTURE_RESULT><EXERCISE_TYPE>1</EXERCISE_TYPE><RESULT><EXERCISE_ID>101</EXERCISE_ID><SCORE>80</SCORE><MAX_SCORE>100</MAX_SCORE><STARS>3</STARS></RESULT></LECTURE_RESULT></SESSION_END_REQUEST>";
        }

        public static string ExerciseInfo(int exerciseId)
        {
            return "<EXERCISE_INFO_REQUEST>" + Header + "<EXERCISE_ID>" + exerciseId + "</EXERCISE_ID></EXERCISE_INFO_REQUEST>";
        }

        public static string ProductInfractions(string model)
        {
            return "<PRODUCT_INFRACTIONS_REQUEST>" + Header + "<PRODUCT_MODEL>" + model + "</PRODUCT_MODEL><COUNTRY>BR</COUNTRY><LANGUAGE>pt</LANGUAGE></PRODUCT_INFRACTIONS_REQUEST>";
        }

        /// <summary>The text of the first element with that name in the reply, "false" when there is none.</summary>
        public static string Field(string reply, string name)
        {
            // Delegates to SMKCOM.XML.getElement.
            return SMKCOM.XML.getElement(reply, name);
        }
    }
}
