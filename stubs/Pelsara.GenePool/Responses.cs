// Replaces the Pelsara.GenePool package (a stand-in written for this repo).
namespace Pelsara.GenePool.Model.Responses;

public record GetSearchKeysResponse(string SearchKey);
