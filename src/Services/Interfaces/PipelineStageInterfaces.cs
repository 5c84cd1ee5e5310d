namespace DocImageSort.Api.Services.Interfaces;

// Pipeline stages Program registers. No code calls any of them in this version, so they hold no
// members yet.
public interface IClassificationService { }
public interface IRenameService { }
public interface IRoutingService { }
public interface IDocumentReviewService { }
public interface IDuplicateDetectionService { }
public interface IMergeService { }
public interface IAutoCropService { }
