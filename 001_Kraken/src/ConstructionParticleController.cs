using UnityEngine;

/// <summary>
/// Makes each of its particle systems emit from the building's construction mesh renderer. When the
/// building has no such mesh, it calls its own Destroy instead.
/// </summary>
public class ConstructionParticleController : PoolableObject 
{
	public ParticleSystem[] particleSystems;

	public void AttachToBuilding(CityStructureController building)
	{
		var meshRenderer = building.ConstructionMesh;
		if(meshRenderer != null)
		{
			var bounds = meshRenderer.bounds.size;
			var surfaceArea = bounds.x * bounds.y * bounds.z;

			foreach(var system in particleSystems)
			{
				var shapeModule = system.shape;
				shapeModule.shapeType = ParticleSystemShapeType.MeshRenderer;
				shapeModule.meshRenderer = meshRenderer;
			}
		}
		else
		{
			Destroy();
		}
	}
}
