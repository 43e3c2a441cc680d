/*
 * Exposes a gene record as read-only bindable properties, each forwarding to the wrapped gene and
 * carrying a JSON name for serialization. Update swaps in another wrapper's gene and announces a
 * change to every property at once. Equality and hashing use only the gene Id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelsara.App.ViewModels.Pages.Catlets;
using Pelsara.ComputeClient.Models;
using System.Text.Json.Serialization;

namespace Pelsara.App.ViewModels.ViewData.PelsaraData;

public class ObservableGene : ObservableObject, IEquatable<ObservableGene>, IUpdateable<ObservableGene>
{
    private Gene _gene;

    public ObservableGene(Gene gene)
    {
        _gene = gene;
    }

    [JsonPropertyName("id")]
    public string Id => _gene.Id;

    [JsonPropertyName("name")]
    public string Name => _gene.Name;

    [JsonPropertyName("geneset")]
    public string Geneset => _gene.GeneSet;

    [JsonPropertyName("gene_type")]
    public string GeneType => _gene.GeneType.ToString();

    [JsonPropertyName("architecture")]
    public string Architecture => _gene.Architecture;

    [JsonPropertyName("size")]
    public long Size => _gene.Size;

    [JsonPropertyName("hash")]
    public string Hash => _gene.Hash;

    public void Update(ObservableGene other)
    {
        _gene = other._gene;
        // An empty property name signals that all properties changed, since none of the forwarding
        // properties raise notifications themselves.
        OnPropertyChanged(string.Empty);
    }

    public bool Equals(ObservableGene? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;

        return Id == other.Id;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;

        // Requires the exact runtime type, so a derived instance never equals a base one even with
        // a matching Id.
        return obj.GetType() == GetType() && Equals((ObservableGene)obj);
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }
}
