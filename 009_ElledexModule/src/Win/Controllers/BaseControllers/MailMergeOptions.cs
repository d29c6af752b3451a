/*
 * Carries one mail merge run's paths, main document type and data columns, which the Word mail
 * merge controller fills and reads step by step.
 */
using DevExpress.ExpressApp.Utils;

using NetOffice.WordApi.Enums;

using System.Collections.Generic;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public class MailMergeOptions
{
    public string? SourcePath { get; set; }

    public string? TemplatePath { get; set; }

    public string? DocumentPath { get; set; }

    public WdMailMergeMainDocType WdMailMergeMainDocType { get; set; }

    public IList<DataViewExpression>? DataSourceColumns { get; set; }
}
