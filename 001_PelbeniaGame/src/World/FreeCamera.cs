/*
 * Fly camera that reacts only while it is the current camera. Holding the right mouse button
 * captures the mouse for mouse-look. W, A, S and D move along the camera's own axes, E and Q move
 * along world up, and Shift quadruples the speed. Yaw and pitch are kept as fields and rebuilt
 * into Basis by ApplyRotation.
 */
using Godot;

namespace Pelbenia.Game.World;

public partial class FreeCamera : Camera3D
{
private const float LookSensitivity=0.003f;
[Export] public float Speed { get; set; } = 6.0f;
private float _yaw;
private float _pitch;

public void LookAlong(Vector3 direction)
{
direction=direction.Normalized();
// The camera looks down -Z, so the components are negated; for example, direction (0,0,-1) gives a
// yaw of 0.
_yaw=Mathf.Atan2(-direction.X,-direction.Z);
// The clamp keeps rounding error from pushing the value outside the domain of Asin.
_pitch=Mathf.Asin(Mathf.Clamp(direction.Y,-1f,1f));
ApplyRotation();
}

public override void _UnhandledInput(InputEvent @event)
{
if(!Current)return;
if(@event is InputEventMouseButton{ButtonIndex:MouseButton.Right}button)
{Input.MouseMode=button.Pressed?Input.MouseModeEnum.Captured:Input.MouseModeEnum.Visible;return;}
if(@event is InputEventMouseMotion motion&&Input.MouseMode==Input.MouseModeEnum.Captured)
{_yaw-=motion.Relative.X*LookSensitivity;_pitch=Mathf.Clamp(_pitch-motion.Relative.Y*LookSensitivity,-1.5f,1.5f);ApplyRotation();}
}

public override void _Process(double delta)
{
if(!Current)return;
var dir=Vector3.Zero;
if(HeldInput.KeyHeld(Key.W))dir-=Transform.Basis.Z;
if(HeldInput.KeyHeld(Key.S))dir+=Transform.Basis.Z;
if(HeldInput.KeyHeld(Key.A))dir-=Transform.Basis.X;
if(HeldInput.KeyHeld(Key.D))dir+=Transform.Basis.X;
if(HeldInput.KeyHeld(Key.E))dir+=Vector3.Up;
if(HeldInput.KeyHeld(Key.Q))dir-=Vector3.Up;
if(dir!=Vector3.Zero)
{var speed=Speed*(HeldInput.KeyHeld(Key.Shift)?4f:1f);Position+=dir.Normalized()*speed*(float)delta;}
}

/// <summary>
/// Roll is always zero, and the whole basis is replaced from the quaternion.
/// </summary>
private void ApplyRotation()=>Basis=new Basis(Quaternion.FromEuler(new Vector3(_pitch,_yaw,0)));
}
