using DocImageSort.Api.Services.Interfaces;

namespace DocImageSort.Api.Services;

// Registered by Program but called by nothing in this version; see PipelineStageInterfaces.cs.
public class ClassificationService : IClassificationService { }
public class RenameService : IRenameService { }
public class RoutingService : IRoutingService { }
public class DocumentReviewService : IDocumentReviewService { }
public class DuplicateDetectionService : IDuplicateDetectionService { }
public class MergeService : IMergeService { }
public class AutoCropService : IAutoCropService { }
