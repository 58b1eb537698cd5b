namespace Garvora.Core.Update;

/// <summary>provenance de la marque résolue (BrandResolver.ResolveAsync). Session = identité connue (résultat mis en cache
/// de 01-05, spec A.1). Last = scan malDir→.garvora (dernier canal utilisé, PRMT post-assistant-install / spec A.3.4).
/// Manual = “Changer de marque” (switch lexical local bundle pur-RAM API, exhaustivité PERM Code 68, spec A.8).
/// Geo = reverse-geo lexical local du bundle pur-RAM API (filet d'exclusivité PERM Code 107, spec A.3.1 + A.7).
/// Default = marque de démo (filet démo spec A.9).</summary>
public enum UpdateBrandFrom { Session, Last, Manual, Geo, Default }
