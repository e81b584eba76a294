/*
 * Maps numeric codes to fixed English texts for the user: an evaluation result index to a verdict
 * on retrieval and generation quality, and an error code to a message. Both lookups are plain
 * switches with no state, and values not listed fall through to a default text.
 */
namespace AISuperBuild.Helpers
{
    /// <summary>
    /// Evaluation Helper
    /// </summary>
    public static class EvaluationHelper
    {
        /// <summary>
        /// Get comment text by index
        /// </summary>
        public static string GetCommentTextByIndex(int index)
        {
            // Index 0 means both parts are weak, 1 strong generation with weak retrieval, 2 strong
            // retrieval with weak generation and 3 both strong; anything else, negatives included,
            // returns an empty string.
            switch (index)
            {
                case 0:
                    return "Both RAG retrieval and LLM generation perform poorly. Please try using different models.";
                case 1:
                    return "LLM generation is strong, but the retrieval process does not provide sufficient information, which may lead to hallucinations. It is recommended to supplement the database content or replace the RAG model.";
                case 2:
                    return "RAG retrieval returns a large amount of relevant information, but LLM generation is unsatisfactory. You may try other LLM models.";
                case 3:
                    return "Both RAG retrieval and LLM generation are excellent.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Get error message by error code
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            // Several codes share one text: 2005 to 2007 all give the QA-format message and 2009,
            // 9002, 9003 and 9004 the generic one; codes not listed get the unknown-error text,
            // never null.
            switch (errorCode)
            {
                case 2001:
                    return "Please ensure the reference file is not being modified.";
                case 2002:
                    return "The file is missing from the knowledge base. Please verify its existence.";
                case 2003:
                    return "Reference file not found. Please verify the document name in the QA file.";
                case 2004:
                    return "Please verify the QA file path.";
                case 2005:
                case 2006:
                case 2007:
                    return "The QA file at the specified path has an incorrect format or contains invalid data. Please ensure: (1) All required columns are present; (2) All mandatory fields are filled; (3) Answer fields contain only valid options (e.g., A, B, C, or D).";
                case 2008:
                    return "API authentication failed, please verify again.";
                case 2009:
                case 9002:
                case 9003:
                case 9004:
                    return "An unexpected error has occurred, please contact our support team for further assistance.";
                default:
                    return "An unknown error has occurred.";
            }
        }
    }
}
