/*
 * Holds one arrest station's data as plain fields behind get/set pairs with no checks;
 * ArrestStations fills each instance while parsing XML, and FindNearest compares only the X and Y
 * of GetPosition.
 */
using GTA.Math;
using InteractV.Configuration;
using InteractV.Helpers;

namespace App.Reporting;

internal sealed class ArrestStation
{
    private string name;

    private Vector3 position;

    private Vector3 destination;

    /// <summary>
    /// ArrestStations sets this from the access_z attribute, which is also used as the heading when
    /// a station has no full hold position.
    /// </summary>
    private float radius;

    private Vector3 exitPosition;

    private float heading;

    public string GetName()
    {
        return this.name;
    }

    public void SetName(string value)
    {
        this.name = value;
    }

    public Vector3 GetPosition()
    {
        return this.position;
    }

    public void SetPosition(Vector3 value)
    {
        this.position = value;
    }

    public Vector3 GetDestination()
    {
        return this.destination;
    }

    public void SetDestination(Vector3 value)
    {
        this.destination = value;
    }

    public float GetRadius()
    {
        return this.radius;
    }

    public void SetRadius(float value)
    {
        this.radius = value;
    }

    public Vector3 GetExitPosition()
    {
        return this.exitPosition;
    }

    public void SetExitPosition(Vector3 value)
    {
        this.exitPosition = value;
    }

    public float GetHeading()
    {
        return this.heading;
    }

    public void SetHeading(float value)
    {
        this.heading = value;
    }
}
