// Stand-in for geometry3Sharp (g3.Vector3d only): not the real library.
namespace g3 { }
