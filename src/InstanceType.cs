// The kind of object an InstanceID points at. Stored as a byte beside the index, so values stay
// below 256.
public enum InstanceType
{
	Empty = 0,
	Building = 1,
	Vehicle = 2,
	District = 3,
	Citizen = 4,
	NetNode = 5,
	NetSegment = 6,
	ParkedVehicle = 7,
	TransportLine = 8,
	CitizenInstance = 9,
	Prop = 10,
	Tree = 11,
	Event = 12,
	Disaster = 13,
	Park = 14
}
