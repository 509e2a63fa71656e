/*
 * Places a projection camera behind a target point and builds one matrix from its perspective and
 * orthographic setups. It writes that matrix and an ambience color into one or many materials.
 */
using UnityEngine;

public class UIProjectionCameraController : SingletonBehaviour<UIProjectionCameraController>
{
	[Header("Cameras")]
	public Camera uiProjectionCamera;
	Vector3 uiProjectionCameraOffset;

	void Awake ()
	{
		// The offset puts the camera farClipPlane units back along its viewing direction from the
		// target.
		uiProjectionCameraOffset = uiProjectionCamera.transform.rotation * new Vector3(0, 0, -uiProjectionCamera.farClipPlane);
	}

	public void SetupProjectionMatrixForMaterial(Material targetMaterial, Vector3 targetLocation, Color ambience)
	{
		uiProjectionCamera.transform.position = targetLocation + uiProjectionCameraOffset;

		uiProjectionCamera.orthographic = false;
		// The mode is toggled so this product is the perspective view-projection, while the
		// projection matrix inverted below is the orthographic one.
		Matrix4x4 VP = uiProjectionCamera.nonJitteredProjectionMatrix * uiProjectionCamera.worldToCameraMatrix;
		uiProjectionCamera.orthographic = true;

		// A world point goes through the perspective view-projection, then back through the
		// inverse orthographic projection and camera-to-world. The result is a world-space matrix
		// for the shader.
		Matrix4x4 V_inv_P_inv_VP = uiProjectionCamera.cameraToWorldMatrix * Matrix4x4.Inverse(uiProjectionCamera.projectionMatrix) * VP;

		// Back to original
		uiProjectionCamera.orthographic = false;

		targetMaterial.SetColor("_Ambience", ambience);
		targetMaterial.SetMatrix("_FORCED_MATRIX_VPiPiV", V_inv_P_inv_VP);
	}

	public void SetupProjectionMatrixForMaterials(Material[] targetMaterials, Vector3 targetLocation, Color ambience)
	{
		// The camera is moved and left in perspective even when the array is empty, and the matrix
		// is computed once for all materials.
		uiProjectionCamera.transform.position = targetLocation + uiProjectionCameraOffset;

		uiProjectionCamera.orthographic = false;
		Matrix4x4 VP = uiProjectionCamera.nonJitteredProjectionMatrix * uiProjectionCamera.worldToCameraMatrix;
		uiProjectionCamera.orthographic = true;

		Matrix4x4 V_inv_P_inv_VP = uiProjectionCamera.cameraToWorldMatrix * Matrix4x4.Inverse(uiProjectionCamera.projectionMatrix) * VP;

		// Back to original
		uiProjectionCamera.orthographic = false;

		for (int i = 0; i < targetMaterials.Length; i++)
		{
			Material targetMaterial = targetMaterials[i];
			targetMaterial.SetColor("_Ambience", ambience);
			targetMaterial.SetMatrix("_FORCED_MATRIX_VPiPiV", V_inv_P_inv_VP);
		}
	}
}
