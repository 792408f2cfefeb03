/*
 * Holds validation error messages for a document, and reports it valid exactly when no message has
 * been added.
 */
using System;
using System.Collections.Generic;

namespace Talsanix.WebErp.Core.BI2.Validation
{
    public sealed class DocumentValidationResult
    {
        public DocumentValidationResult()
        {
            Errors = new List<String>();
        }
        public Boolean IsValid
        {
            get
            {
                // This is computed on each read, so it reflects errors added later.
                return Errors.Count == 0;
            }
        }
        public IList<String> Errors { get; private set; }
    }
}
